# make: builds AMTool.exe and the device stand-in; make test: builds and runs all tests;
# make run ARGS="...": starts AMTool.exe under mono on the stand-in.
EXE = src/AMTool/bin/Debug/net48/AMTool.exe
STUB = stubs/bin/libcoredll.so
export MONO_IOMAP = all
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))

all: $(STUB)
	dotnet build src/AMTool/AMTool.csproj

# One library under the two names that the code imports, so its state is kept once.
$(STUB): stubs/coredll.c
	mkdir -p stubs/bin
	gcc -Wall -O2 -shared -fPIC -o $@ $<
	ln -sf libcoredll.so stubs/bin/libBthUtil.so

test: $(STUB)
	dotnet test tests/AMTool.Tests/AMTool.Tests.csproj

run: all
	mono $(EXE) $(ARGS)

.PHONY: all test run
