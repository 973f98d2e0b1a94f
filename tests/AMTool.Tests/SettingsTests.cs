/*
 * Runs the launcher with one feature group after another switched on in the ini and checks what it
 * leaves in the device folder: the volume file, the Backlight registry values, the power timeout
 * files, the night-vision message and the GPS log archive. Values set with SetNumber or
 * SetRegistryValue before a run act as the device's current settings, so a test can tell a written
 * value from one left alone or restored. Ini keys a test does not give stay OFF.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AMTool.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// Key under which the backlight values are both preset and read back.
		/// </summary>
		private const string Backlight = @"HKEY_CURRENT_USER\ControlPanel\Backlight";

		/// <summary>
		/// A named program starts after the settings unless /f is given; with only a version switch
		/// it starts after them even with /f.
		/// </summary>
		[Theory]
		[InlineData(true, null, true)]
		[InlineData(true, "/f", false)]
		[InlineData(false, "/f", true)]
		public void ProgramStartsAfterTheSettingsUnlessFastStart(bool named, string option, bool after)
		{
			using (Device d = new Device())
			{
				// Without a program path the fast start waits for the ini to name the program.
				d.WriteIni("VOLUME=50", "AMV2EXE=" + d.DevicePath("mapapp"));
				d.Run(named ? d.DevicePath("mapapp") : "/2", option);
				string[] journal = d.Journal;
				int volume = Array.FindIndex(journal, l => l.StartsWith("waveOutSetVolume"));
				int start = Array.FindIndex(journal, l => l.StartsWith("CreateProcess"));
				// Index 0 holds CreateMutex, so requiring more than 0 also rules out -1 for a
				// missing line.
				Assert.True(volume > 0 && start > 0);
				Assert.Equal(after, start > volume);
			}
		}

		/// <summary>
		/// 50 expects 0x7FFF in each 16-bit half, 150 expects the all-ones value that VOLUME=100
		/// gives, and LOUD expects no volume file at all.
		/// </summary>
		[Theory]
		[InlineData("50", 0x7FFF7FFFL)]
		[InlineData("150", 0xFFFFFFFFL)]
		[InlineData("LOUD", null)]
		public void VolumeIsScaledCappedOrLeftAlone(string volume, long? expected)
		{
			using (Device d = new Device("VOLUME=" + volume))
			{
				d.Run(d.DevicePath("mapapp"));
				Assert.Equal(expected, d.Number("volume"));
				Assert.Contains(d.Journal, l => l.StartsWith("CreateProcess"));
			}
		}

		[Fact]
		public void BacklightValuesLandInTheRegistry()
		{
			using (Device d = new Device("BACKLIGHTMANAGEMENT=ON", "ACTIMEOUT=45", "ACBACKLIGHTONTAP=ON",
				"BATTERYTIMEOUT=OFF", "BACKLIGHTONTAP=NONE"))
			{
				d.SetRegistryValue(Backlight, "BacklightOnTap", 7);
				d.Run(d.DevicePath("mapapp"));
				// ACTIMEOUT=45 gives 45, ACBACKLIGHTONTAP=ON gives 1, BATTERYTIMEOUT=OFF gives 0,
				// and BACKLIGHTONTAP=NONE keeps the preset 7.
				Assert.Equal(new int?[] { 45, 1, 0, 7 }, new[] { "ACTimeout", "ACBacklightOnTap", "BatteryTimeout", "BacklightOnTap" }
					.Select(n => d.RegistryValue(Backlight, n)));
				Assert.Contains("EventModify BackLightChangeEvent SET", d.Journal);
			}
		}

		[Fact]
		public void PowerTimeoutsAreSetOffOrLeftAlone()
		{
			using (Device d = new Device("POWERMANAGEMENT=ON", "EXTPOWEROFF=600", "BATTPOWEROFF=OFF",
				"WAKEUPIDLETIMEOUT=NONE", "SCREENSAVETIMEOUT=30"))
			{
				d.SetNumber("timeouts/BatteryIdle", 120);
				d.SetNumber("timeouts/WakeupIdle", 90);
				d.Run(d.DevicePath("mapapp"));
				// 600 is written as given, OFF turns the preset 120 into 0, NONE keeps the preset
				// 90, and 30 is written as given.
				Assert.Equal(new long?[] { 600, 0, 90, 30 }, new[] { "ExternalIdle", "BatteryIdle", "WakeupIdle", "ScreenSave" }
					.Select(n => d.Number("timeouts/" + n)));
			}
		}

		[Fact]
		public void RestoreModePutsTheOldSettingsBackAfterTheProgram()
		{
			using (Device d = new Device("RESTOREMODE=ON", "VOLUME=100", "BACKLIGHTMANAGEMENT=ON", "ACTIMEOUT=45",
				"ACBACKLIGHTONTAP=OFF", "BATTERYTIMEOUT=15", "BACKLIGHTONTAP=OFF", "POWERMANAGEMENT=ON",
				"EXTPOWEROFF=OFF", "BATTPOWEROFF=60", "WAKEUPIDLETIMEOUT=OFF", "SCREENSAVETIMEOUT=OFF"))
			{
				d.SetNumber("volume", 0x12345678);
				// The presets differ from every ini value, so a restored setting can be told from
				// a newly written one.
				foreach (string name in new[] { "ACTimeout", "ACBacklightOnTap", "BatteryTimeout", "BacklightOnTap" })
					d.SetRegistryValue(Backlight, name, 5);
				foreach (string name in new[] { "ExternalIdle", "BatteryIdle", "WakeupIdle", "ScreenSave" })
					d.SetNumber("timeouts/" + name, 300);
				d.Run(d.DevicePath("mapapp"));
				string[] journal = d.Journal;
				// The wait splits the journal into what happens before the program exits and what
				// happens after it.
				int wait = Array.FindIndex(journal, l => l.StartsWith("WaitForSingleObject"));
				// VOLUME=100 goes out as all bits set before the wait, and afterwards the file
				// holds the preset again.
				Assert.Contains("waveOutSetVolume 4294967295", journal.Take(wait));
				Assert.Equal(0x12345678L, d.Number("volume"));
				Assert.All(new[] { "ACTimeout", "ACBacklightOnTap", "BatteryTimeout", "BacklightOnTap" },
					n => Assert.Equal(5, d.RegistryValue(Backlight, n)));
				Assert.All(new[] { "ExternalIdle", "BatteryIdle", "WakeupIdle", "ScreenSave" },
					n => Assert.Equal(300L, d.Number("timeouts/" + n)));
				// The backlight event is set again after the wait, for the restored values.
				Assert.Contains("EventModify BackLightChangeEvent SET", journal.Skip(wait));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void NightVisionIsSentOnlyAtNight(bool night)
		{
			// 1440 minutes moves sunrise and sunset before midnight, so any time is night; 720 less
			// the minutes since midnight puts now between the shifted sunrise and sunset.
			int twilight = night ? 1440 : 720 - (DateTime.Now.Hour * 60 + DateTime.Now.Minute);
			using (Device d = new Device("AUTONIGHTMODE=ON", "NIGHTVISION=ON", "TWILIGHTMINS=" + twilight, "AMDELEY=2000"))
			{
				d.Env["MAPAPP_SECONDS"] = "3";
				d.Run(d.DevicePath("mapapp"));
				string[] journal = d.Journal;
				int sent = Array.IndexOf(journal, "SendMessage AeroMap 0x0111 0x8048 0");
				// IndexOf gives -1 for a missing message, so at night the message must follow
				// CreateProcess, and by day it must be absent or come earlier.
				Assert.Equal(night, sent > Array.FindIndex(journal, l => l.StartsWith("CreateProcess")));
			}
		}

		[Fact]
		public void GpsLogIsArchivedByItsDateFromTheSizeLimitOn()
		{
			// The log sits at the root of the file system, outside the Device folder, so the
			// finally block removes it.
			const string log = "/GPSDATA.TXT";
			try
			{
				using (Device d = new Device("GPSDATASAVE=ON", "GPSDSIZELIMIT=5", "GPSDNAMEBY=FILEDATE",
					"GPSDSAVEPATH=gps{YY}-{Y}{M}{D}-{H}{I}{S}.txt"))
				{
					// Four bytes stay under GPSDSIZELIMIT=5, so the log is left in place.
					File.WriteAllText(log, "1234");
					d.Run(d.DevicePath("mapapp"));
					Assert.True(File.Exists(log));

					// Five bytes reach the limit, so the next run archives the log.
					File.WriteAllText(log, "12345");
					File.SetLastWriteTime(log, new DateTime(2025, 1, 2, 3, 4, 5));
					d.Run(d.DevicePath("mapapp"));
					Assert.False(File.Exists(log));
					// With GPSDNAMEBY=FILEDATE the file's write time fills the pattern: the year
					// in four digits and then in two, followed by month, day, hour, minute and
					// second, and the whole name comes out in capitals.
					Assert.Equal("12345", File.ReadAllText(Path.Combine(d.Folder, "GPS2025-250102-030405.TXT")));
				}
			}
			finally
			{
				File.Delete(log);
			}
		}
	}
}
