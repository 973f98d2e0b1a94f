# make: builds AMTool.exe; make test: builds and runs all tests; make run ARGS="...": starts it.
EXE = src/AMTool/bin/Debug/net48/AMTool.exe
export MONO_IOMAP = all

all:
	dotnet build src/AMTool/AMTool.csproj

test:
	dotnet test tests/AMTool.Tests/AMTool.Tests.csproj

run: all
	mono $(EXE) $(ARGS)

.PHONY: all test run
