/*
 * Starts AMTool.exe under mono from a fresh Device for each test and reads the journal its device
 * folder collects. The tests check which program is started, whether the launcher waits for it,
 * how a version switch picks the program from the ini, and that the amtool mutex stops a second
 * launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AMTool.Tests
{
	public class LaunchTests
	{
		[Fact]
		public void ProgramNamedFirstIsStartedAndNotWaitedFor()
		{
			using (Device d = new Device())
			{
				d.Run(d.DevicePath("mapapp"));
				// With every feature OFF the journal holds just the mutex and the start, with no
				// WaitForSingleObject, so the launcher neither changes a setting nor waits for the
				// program.
				Assert.Equal(new[] { "CreateMutex amtool", "CreateProcess " + d.Folder + "/mapapp" }, d.Journal);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void AMissingIniOrAKeyGivenTwiceStillStartsTheProgram(bool missing)
		{
			// With no ini every key takes its default, RESTOREMODE=ON among them; a key given
			// twice keeps its last value.
			using (Device d = new Device("RESTOREMODE=ON", "RESTOREMODE=OFF"))
			{
				// The ini is removed after Device wrote it, so this run sees no ini at all.
				if (missing) File.Delete(Path.Combine(d.Folder, "AMTool.ini"));
				d.Run(d.DevicePath("mapapp"));
				Assert.Contains("CreateProcess " + d.Folder + "/mapapp", d.Journal);
				// Last() is safe here because the Contains above has already shown that the
				// journal is not empty.
				Assert.Equal(missing, d.Journal.Last().StartsWith("WaitForSingleObject"));
			}
		}

		[Theory]
		[InlineData("/2", "maptwo")]
		[InlineData("/v2", "maptwo")]
		[InlineData("/3", "mapthree")]
		[InlineData("/vr3", "mapthree")]
		public void VersionSwitchPicksTheProgramFromTheIni(string option, string program)
		{
			using (Device d = new Device())
			{
				File.Copy(Path.Combine(d.Folder, "mapapp"), Path.Combine(d.Folder, "maptwo"));
				File.Copy(Path.Combine(d.Folder, "mapapp"), Path.Combine(d.Folder, "mapthree"));
				// The ini spells the programs with capitals the files lack, yet the journal must
				// name the lowercase files.
				d.WriteIni("AMV2EXE=" + d.DevicePath("MapTwo"), "AMVR3EXE=" + d.DevicePath("MapThree"));
				// Only the switch is passed, so the program path has to come from AMV2EXE or
				// AMVR3EXE.
				d.Run(option);
				Assert.Contains("CreateProcess " + d.Folder + "/" + program, d.Journal);
			}
		}

		[Fact]
		public void SecondLaunchWhileTheFirstRunsStartsNothing()
		{
			using (Device d = new Device())
			{
				d.Env["MAPAPP_SECONDS"] = "4";
				using (Process first = d.Start(d.DevicePath("mapapp"), "/r"))
				{
					// Once the map window exists, the first launcher, in /r mode, is still waiting
					// on its four-second program when the second launch runs.
					SpinWait.SpinUntil(() => d.MapWindowOpen, 20000);
					d.Run(d.DevicePath("mapapp"), "/r");
					// The first run ends before Dispose deletes the folder it works in.
					first.WaitForExit(20000);
				}
				Assert.Equal(1, d.Journal.Count(l => l.StartsWith("CreateProcess")));
				Assert.Contains("CreateMutex amtool already exists", d.Journal);
			}
		}

		[Theory]
		[InlineData("/r", "RESTOREMODE=OFF")]
		[InlineData(null, "RESTOREMODE=ON")]
		public void RestoreModeExitsAfterTheProgram(string option, string restoreMode)
		{
			using (Device d = new Device(restoreMode))
			{
				d.Env["MAPAPP_SECONDS"] = "2";
				TimeSpan took = d.Run(d.DevicePath("mapapp"), option);
				Assert.True(took.TotalSeconds >= 2);
				Assert.False(d.MapWindowOpen);
				Assert.Equal("WaitForSingleObject " + d.Folder + "/mapapp exited 0", d.Journal.Last());
			}
		}
	}
}
