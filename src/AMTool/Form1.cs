/*
 * Launches another program and adjusts device settings around its run, driven by command-line
 * switches and an AMTool.ini file beside the executable. Main stops if another instance already
 * holds the named mutex. Otherwise Doing parses the switches, reads the ini into a
 * case-insensitive table, and applies volume, backlight, power, Bluetooth, night-mode and GPS-file
 * actions in turn, each guarded so that a bad value only shows a debug message. The program starts
 * either before or after those steps, depending on SafeMemMode. In restore mode Doing then blocks
 * until that process ends and writes back each previous value it saved, with -1 marking nothing
 * saved.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using Proc;
using BthToggleRadio;
using System.Reflection;

namespace AMTool
{
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Action codes for SystemParametersInfo: each Get code reads an idle timeout and its Set
		/// partner writes it. Reads pass spiNone and writes pass spiUpdateIniFile.
		/// </summary>
		private const int spiGetBatteryIdleTimeout = 0xFC;
		private const int spiSetBatteryIdleTimeout = 0xFB;
		private const int spiGetExternalIdleTimeout = 0xFE;
		private const int spiSetExternalIdleTimeout = 0xFD;
		private const int spiGetWakeupIdleTimeout = 0x100;
		private const int spiSetWakeupIdleTimeout = 0xFF;
		private const int spiGetScreenSaveTimeout = 0x0E;
		private const int spiSetScreenSaveTimeout = 0x0F;
		private const int spiNone = 0;
		private const int spiUpdateIniFile = 1;

		/// <summary>
		/// Static switches set from the command line in Doing. DebugMode turns ShowMessage on.
		/// SafeMemMode chooses whether the program starts after the settings (true) or first
		/// (false). RestoreMode makes Doing wait and put settings back. AMVer (0, 2 or 3) picks
		/// which ini key supplies the program path.
		/// </summary>
		public static bool DebugMode = false;
		public static bool SafeMemMode = true;
		public static bool RestoreMode = false;
		public static int AMVer = 0;
		/// <summary>
		/// Command-line arguments stored by Main. Doing reads them from here, including when it is
		/// called from button1_Click, so this must be set before Doing runs.
		/// </summary>
		public static string[] Parameters;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.MainMenu mainMenu1;

		/// <summary>
		/// Action values passed to EventModify; only SET is used here.
		/// </summary>
		public enum EVENT
		{
			PULSE = 1,
			RESET = 2,
			SET   = 3
		}

		[DllImport("coredll.dll")]
		extern static int waveOutSetVolume(IntPtr hMod,int lVolume);

		[DllImport("coredll.dll")]
		extern static int waveOutGetVolume(IntPtr hMod,ref int lVolume);

		[DllImport("coredll.dll")]
		extern static IntPtr CreateEvent(
			IntPtr lpEventAttributes,     // SD
			bool bManualReset,            // reset type 
			bool bInitialState,           // initial state
			string lpName                 // object name 
			);

		[DllImport("coredll.dll")]
		extern static bool EventModify(
			IntPtr hEvent,           // handle to event
			EVENT ef                 // set, reset, or pulse action
			);

		[DllImport("coredll.dll")]
		extern static bool CloseHandle(IntPtr hObject); 

		[DllImport("coredll.dll")]
		extern static bool SystemParametersInfo(int uiAction,int uiParam,ref int pvParam,int fWinIni);


		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.button1 = new System.Windows.Forms.Button();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(72, 216);
			this.button1.Text = "button1";
			this.button1.Click += new EventHandler(this.button1_Click);
			// 
			// Form1
			// 
			this.Controls.Add(this.button1);
			this.Menu = this.mainMenu1;
			this.Text = "Form1";
			this.Load += new EventHandler(Form1_Load);
		}
	

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] Args) 
		{
			// Args are stored before anything else because Doing reads them from the static field.
			// A second instance returns at the next line without changing anything.
			Parameters = Args;
			if (Proc.ProcHandle.IsInstanceRunning()) return;
			Doing();
		}


		/// <summary>
		/// Returns true when the key is absent, so any switch tested against "ON" is on by default
		/// and any value tested against "NONE" counts as not given. Otherwise the upper-cased value
		/// must equal comp, which therefore has to be upper case.
		/// </summary>
		private static bool GetValue(Hashtable ht,string key,string comp)
		{
			return ht.ContainsKey(key)?ht[key].ToString().ToUpper()==comp:true;
		}

		/// <summary>
		/// Returns the value upper-cased, or an empty string when the key is absent; for example
		/// "auto" reads as "AUTO".
		/// </summary>
		private static string GetValue(Hashtable ht,string key)
		{
			return ht.ContainsKey(key)?ht[key].ToString().ToUpper():"";
		}

		/// <summary>
		/// Messages appear only with the /d switch, so every error routed through here is silent
		/// otherwise.
		/// </summary>
		private static void ShowMessage(string msg)
		{
			if (DebugMode) MessageBox.Show(msg,"AMTool");
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Runs the same sequence as Main, then closes the form.
			Doing();
			this.Close();
		}


		/// <summary>
		/// Allás főrutinja, amit kihívunk egyszerű és kattintásos indításkor.
		/// </summary>
		public static void Doing()
		{
			ShowMessage("IXTATOR AMTool - Debug Mode\nVersion 1.060.404\n(C) 2006 IXTATOR és Cysaren\n\nwww.blog.example/blog\n/Cysaren");

			// Paraméterek kiértékelése
			string AMFile = "";
			// Only the first argument can be the program path, and only if it does not start with
			// "/". Switches are matched by prefix, so "/debug" sets DebugMode just as "/d" does,
			// and a later version switch overwrites AMVer from an earlier one.
			if ((Parameters.Length>0) && (!Parameters[0].ToLower().StartsWith("/"))) AMFile = Parameters[0];
			foreach (string A in Parameters)
			{
				if (A.ToLower().StartsWith("/d")) DebugMode=true;	    // Debug mód 
				else if (A.ToLower().StartsWith("/f")) SafeMemMode = false; // Create process in Stage 2
				else if (A.ToLower().StartsWith("/r")) RestoreMode = true;  // RestoreMode
				else if (A.ToLower().StartsWith("/2")) AMVer = 2;           // Set AMVer=2
				else if (A.ToLower().StartsWith("/v2")) AMVer = 2;          // Set AMVer=2
				else if (A.ToLower().StartsWith("/3")) AMVer = 3;           // Set AMVer=3
				else if (A.ToLower().StartsWith("/vr3")) AMVer = 3;         // Set AMVer=3
			}

			// AMTool start - FastStart; without a program path it waits for the ini lookup
			if (AMFile=="") SafeMemMode = true;
			// With /f and a path given, the program starts here, before any setting changes. A
			// failed start ends Doing with an error box that shows even outside debug mode.
			if (!SafeMemMode)
			{
				ShowMessage("Debug: CreateProcess - FastStart");
				if (!ProcHandle.CreateProcess(AMFile,"",false)) 
				{
					MessageBox.Show("Error!\n<Application start error!>\n" + AMFile,"AMTool");
					return;
				}
			}


			// A futó AMTool.exe elérési utjának meghtározása
			ShowMessage("Debug: Find AMTool path");
			string AMPath="";
			try 
			{
				// If this throws, AMPath stays empty and AMTool.ini is then looked for by its bare
				// file name.
				AMPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\";
				// The CodeBase is a file URI, so after GetDirectoryName the "file:\" prefix (on the
				// device) or the "file:" of "file:/" (under Mono) is stripped to leave a path.
				if (AMPath.StartsWith(@"file:\")) AMPath=AMPath.Remove(0,@"file:\".Length);
				if (AMPath.StartsWith("file:/")) AMPath=AMPath.Remove(0,"file:".Length);
			}	
			catch (Exception ex)
			{
				ShowMessage("Hiba!\n<" + ex.Message + ">");
			}

			// A futó AMTool.ini meghatározása
			ShowMessage("Debug: Find AMTool.ini");
			string AMTool_ini = AMPath + "AMTool.ini";
			if (!System.IO.File.Exists(AMTool_ini)) ShowMessage("Hiba!\n<Az AMTool.ini nem található!>");

			// AMTool.ini beolvasása
			ShowMessage("Debug: Read AMTool.ini");
			// Keys compare case-insensitively, so "volume" and "VOLUME" are one entry. Spaces
			// before '=' stay part of the key, so "VOLUME =50" is not found as VOLUME.
			Hashtable htINI = new Hashtable(new System.Collections.CaseInsensitiveHashCodeProvider(),
				                            new System.Collections.CaseInsensitiveComparer());
			string Sor=null;
			// A missing ini file reads as an empty one, so every key takes its default.
			System.IO.TextReader stream = System.IO.File.Exists(AMTool_ini)?System.IO.File.OpenText(AMTool_ini):(System.IO.TextReader)new System.IO.StringReader("");
			try 
			{
				// Lines are split at the first '=' and lines starting with ';' are skipped. A key
				// given twice keeps its last value.
				while (null != (Sor = stream.ReadLine()))
					if ((-1<Sor.IndexOf("=")) && (!Sor.StartsWith(";")))
						htINI[Sor.Substring(0,Sor.IndexOf("="))] = Sor.Substring(Sor.IndexOf("=")+1);
			}
			finally
			{
				// Closing in finally releases the file even when a read throws.
				stream.Close();
			}

			// Ha A paraméter nem sikerült (pl indító nélkül), keressük vissza
			if (AMFile=="")
			{
				ShowMessage("Debug: Search AMVer");

				// The version comes first from the switches, then from the executable's own path,
				// then from its directory. "2" is tested before "3", so a path containing both
				// digits picks 2.
				if (AMVer==0)
				{
					string AMExe = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
					AMVer = (-1<AMExe.IndexOf("2"))?2:((-1<AMExe.IndexOf("3"))?3:0);
				}
				if (AMVer==0) AMVer = ((-1<AMPath.IndexOf("2")))?2:((-1<AMPath.IndexOf("3"))?3:0);

				// The program path comes from AMV2EXE or AMVR3EXE. If AMVer is still 0, AMFile
				// stays empty.
				if (AMVer == 2) AMFile = GetValue(htINI,"AMV2EXE");
				else if (AMVer == 3) AMFile = GetValue(htINI,"AMVR3EXE");
			}

			// RestoreMode beáll?
			if (GetValue(htINI,"RESTOREMODE","ON")) RestoreMode = true;
		


			// Hangerő v?toztatás
			int OldVolume=-1;
			try
			{
				// VOLUME is a percentage. A missing key or NONE leaves the volume alone, a
				// negative number skips the change, and text that is not a number throws into the
				// catch below.
				if (!GetValue(htINI,"VOLUME","NONE"))
				{
					ShowMessage("Debug: Set Volume");
					long Volume = Convert.ToInt64(GetValue(htINI,"VOLUME"));
					if (0<=Volume)
					{
						// Values above 100 are capped, so 50 gives 65535*50/100 = 32767 in the low
						// word (left channel) and the high word (right channel).
						Volume=(Volume<100)?Volume:100;
						int NewVolume = (int)(65535*Volume/100);
						NewVolume = NewVolume | (NewVolume<<16);
						// The previous volume is read into OldVolume before the change; if
						// OldVolume stays -1, there is nothing to restore later.
						waveOutGetVolume(IntPtr.Zero,ref OldVolume);
						waveOutSetVolume(IntPtr.Zero,NewVolume);
					}
				}
			}
			catch
			{
				ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:VOLUME értéke nem megfelelő!>");
			}

			// Backlight beállítása
			int BacklightSettingsACTimeout=-1;
			int BacklightSettingsACBacklightOnTap=-1;
			int BacklightSettingsBatteryTimeout=-1;
			int BacklightSettingsBacklightOnTap=-1;
			// BacklightManagement records that this section ran, which is what makes the restore
			// step reopen the key.
			bool BacklightManagement = false;
			try 
			{
				// With the switch on or absent, each backlight key maps to -1 when missing or
				// NONE. The timeouts map to 0 when OFF, the on-tap flags to 1 for ON and 0
				// otherwise, and any other timeout value to its number. A -1 leaves that registry
				// value untouched.
				if (GetValue(htINI,"BACKLIGHTMANAGEMENT","ON"))
				{
					ShowMessage("Debug: Backlight-management");
					BacklightManagement = true;

					int ACTimeout = -1;
					int ACBacklightOnTap = -1;
					int BatteryTimeout = -1;
					int BacklightOnTap = -1;
					if (!GetValue(htINI,"ACTIMEOUT","NONE")) 
						ACTimeout = (!GetValue(htINI,"ACTIMEOUT","OFF"))?Convert.ToInt32(GetValue(htINI,"ACTIMEOUT")):0;
					if (!GetValue(htINI,"ACBACKLIGHTONTAP","NONE")) 
						ACBacklightOnTap = GetValue(htINI,"ACBACKLIGHTONTAP","ON")?1:0;
					if (!GetValue(htINI,"BATTERYTIMEOUT","NONE")) 
						BatteryTimeout = (!GetValue(htINI,"BATTERYTIMEOUT","OFF"))?Convert.ToInt32(GetValue(htINI,"BATTERYTIMEOUT")):0;
					if (!GetValue(htINI,"BACKLIGHTONTAP","NONE")) 
						BacklightOnTap = GetValue(htINI,"BACKLIGHTONTAP","ON")?1:0;

					// Each old value is read into its BacklightSettings variable just before it is
					// overwritten, and the restore step writes those variables back. A key of 0
					// means the open failed, and the whole block is skipped.
					int key = Reg.Registry.OpenKey(Reg.Registry.RootKey.HKEY_CURRENT_USER,@"ControlPanel\Backlight");
					if (key!=0)
					{
						if (ACTimeout!=-1)
						{
							BacklightSettingsACTimeout = Reg.Registry.QueryValueInteger(key,"ACTimeout");
							Reg.Registry.SetValue(key,"ACTimeout",ACTimeout);
						}
						if (ACBacklightOnTap!=-1)
						{
							BacklightSettingsACBacklightOnTap = Reg.Registry.QueryValueInteger(key,"ACBacklightOnTap");
							Reg.Registry.SetValue(key,"ACBacklightOnTap",ACBacklightOnTap);
						}
						if (BatteryTimeout!=-1)
						{
							BacklightSettingsBatteryTimeout = Reg.Registry.QueryValueInteger(key,"BatteryTimeout");
							Reg.Registry.SetValue(key,"BatteryTimeout",BatteryTimeout);
						}
						if (BacklightOnTap!=-1)
						{
							BacklightSettingsBacklightOnTap = Reg.Registry.QueryValueInteger(key,"BacklightOnTap");
							Reg.Registry.SetValue(key,"BacklightOnTap",BacklightOnTap);
						}
						Reg.Registry.CloseKey(ref key);
					
						// jelentést küldünk a rendszernek
						IntPtr hEvent = CreateEvent(IntPtr.Zero, false, false, "BackLightChangeEvent");
						if (hEvent != IntPtr.Zero)
						{
							EventModify(hEvent, EVENT.SET);
							CloseHandle(hEvent);
						}
					}
				}
			}
			catch
			{
				ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:BACKLIGHTMANAGEMENT valamelyik értéke nem megfelelő!>");
			}

		
			// Power beállítása
			int PowerSettingsExtPowerOff = -1;
			int PowerSettingsBattPowerOff = -1;
			int PowerSettingsWakeupIdleTimeout = -1;
			int PowerSettingsScreenSaveTimeout = -1;
			bool PowerManagement = false;
			try 
			{
				// Uses the same -1, 0 or number mapping as the backlight keys, applied to the four
				// idle timeouts.
				if (GetValue(htINI,"POWERMANAGEMENT","ON"))
				{
					ShowMessage("Debug: Power-management");
					PowerManagement = true;

					int ExtPowerOff = -1;
					int BattPowerOff = -1;
					int WakeupIdleTimeout = -1;
					int ScreenSaveTimeout = -1;
					if (!GetValue(htINI,"EXTPOWEROFF","NONE")) 
						ExtPowerOff = (!GetValue(htINI,"EXTPOWEROFF","OFF"))?Convert.ToInt32(GetValue(htINI,"EXTPOWEROFF")):0;
					if (!GetValue(htINI,"BATTPOWEROFF","NONE")) 
						BattPowerOff = (!GetValue(htINI,"BATTPOWEROFF","OFF"))?Convert.ToInt32(GetValue(htINI,"BATTPOWEROFF")):0;
					if (!GetValue(htINI,"WAKEUPIDLETIMEOUT","NONE")) 
						WakeupIdleTimeout = (!GetValue(htINI,"WAKEUPIDLETIMEOUT","OFF"))?Convert.ToInt32(GetValue(htINI,"WAKEUPIDLETIMEOUT")):0;
					if (!GetValue(htINI,"SCREENSAVETIMEOUT","NONE")) 
						ScreenSaveTimeout = (!GetValue(htINI,"SCREENSAVETIMEOUT","OFF"))?Convert.ToInt32(GetValue(htINI,"SCREENSAVETIMEOUT")):0;

					if (ExtPowerOff!=-1) 
					{
						// The current timeout is read into its PowerSettings variable first, then
						// the new value goes out as uiParam. The saved value is what the restore
						// step sets back.
						SystemParametersInfo(spiGetExternalIdleTimeout,4,ref PowerSettingsExtPowerOff,spiNone);
						SystemParametersInfo(spiSetExternalIdleTimeout,ExtPowerOff,ref PowerSettingsExtPowerOff,spiUpdateIniFile);
					}
					if (BattPowerOff!=-1) 
					{
						SystemParametersInfo(spiGetBatteryIdleTimeout,4,ref PowerSettingsBattPowerOff,spiNone);
						SystemParametersInfo(spiSetBatteryIdleTimeout,BattPowerOff,ref PowerSettingsBattPowerOff,spiUpdateIniFile);
					}
					if (WakeupIdleTimeout!=-1) 
					{
						SystemParametersInfo(spiGetWakeupIdleTimeout,4,ref PowerSettingsWakeupIdleTimeout,spiNone);
						SystemParametersInfo(spiSetWakeupIdleTimeout,WakeupIdleTimeout,ref PowerSettingsWakeupIdleTimeout,spiUpdateIniFile);
					}
					if (ScreenSaveTimeout!=-1) 
					{
						SystemParametersInfo(spiGetScreenSaveTimeout,4,ref PowerSettingsScreenSaveTimeout,spiNone);
						SystemParametersInfo(spiSetScreenSaveTimeout,ScreenSaveTimeout,ref PowerSettingsScreenSaveTimeout,spiUpdateIniFile);
					}
				}
			}
			catch
			{
				ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:POWERMANAGEMENT valamelyik értéke nem megfelelő!>");
			}

			// BlueTooth tevékenység
			try 
			{
				// The Widcomm path is tried first, and the Microsoft stack only when it throws. A
				// negative return code from BTWidcomm does not trigger the fallback.
				if (GetValue(htINI,"BLUETOOTHLAUNCHING","ON"))
				{
					try 
					{
						ShowMessage("Debug: Start BlueTooth Widcomm");
						BthToggleRadio.BthRadio.BTWidcomm(true);
					}	
					catch
					{
						ShowMessage("Debug: Start BlueTooth MS");
						BthToggleRadio.BthRadio.BTMS(true);
					}	
				}
			}
			catch
			{
				ShowMessage("Figyelmeztetés!\n<A BlueTooth inicalizálása sikertelen!>");
			}

			// bNightVision stays false unless the night check below finds it is night and
			// NIGHTVISION is on or absent.
			bool bNightVision = false;
			// Milliseconds that AMNightVisionOn turns into a number of window searches; the ini
			// key is read as AMDELEY.
			int AMDelay = 2000;

			// Sötétbarát mód BlueTooth indítása után?
			try 
			{
				// Night is decided from sunrise and sunset at fixed coordinates and the current
				// UTC offset in whole hours. TWILIGHTMINS moves both times earlier.
				if (GetValue(htINI,"AUTONIGHTMODE","ON"))
				{
					ShowMessage("Debug: Auto Night Mode On");

					// Éjszakai módok felderítése
					bool bTmpNightVision = GetValue(htINI,"NIGHTVISION","ON");
					bool bTmpNightSkin = GetValue(htINI,"NIGHTSKIN","ON");
		
					// Twilight Azimut
					int TwilightMins = 0;
					if (htINI.ContainsKey("TWILIGHTMINS")) TwilightMins = Convert.ToInt32(GetValue(htINI,"TWILIGHTMINS"));

					// Ha van várakoztatás érték (dBt!) 10 mp lesz)
					if (htINI.ContainsKey("AMDELEY")) AMDelay = Convert.ToInt32(GetValue(htINI,"AMDELEY"));

					// Idópillanat, koordináták, hibák induláshoz
					System.DateTime NowLocal = System.DateTime.Now;
					Sun.Location sunlocuser;
					sunlocuser.Name="IXTATOR" ;
					sunlocuser.LatitudeDegrees = 47;
					sunlocuser.LatitudeMinutes = 30;
					sunlocuser.LatitudeType = Sun.LatitudeTypeEnum.North;
					sunlocuser.LongitudeDegrees = 19;
					sunlocuser.LongitudeMinutes = 30;
					sunlocuser.LongitudeType = Sun.LongitudeTypeEnum.East;
					sunlocuser.TimeZone = System.TimeZone.CurrentTimeZone.GetUtcOffset(NowLocal).Hours;
					sunlocuser.Elevation = 300;
					Sun.TimesCalculation DuskDawn = new Sun.TimesCalculation();
					Sun.AstronomicalTime srise;
					Sun.AstronomicalTime sset;
				
					// Hajnal, napnyugta, jelenidőpillanat
					srise = DuskDawn.GetSunrise(NowLocal, sunlocuser);
					int srisemin = (srise.Hour*60) + srise.Minute - TwilightMins; 
					sset = DuskDawn.GetSunset(NowLocal, sunlocuser);
					int ssetmin = (sset.Hour*60) + sset.Minute - TwilightMins;
					// With sunrise at 06:30 and TwilightMins 20, srisemin is 390 - 20 = 370, and
					// sunset at 18:00 gives 1060. At 19:00 nowmin is 1140, outside 370 to 1060, so
					// bInRange becomes true.
					int nowmin = (NowLocal.Hour*60) + NowLocal.Minute;
					// srisemin:ssetmin - nappali idő, azon kívül éjszakai a nightvision indítása
					bool bInRange = ((srisemin<nowmin) && (nowmin<ssetmin))?false:true;
		
					// Ha éjszaka van, akkor az éjszakai módok er?sítése
					bNightVision = (!bTmpNightVision)?false:bInRange;
				}
			}
			catch
			{
				ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:AUTONIGHTMODE valamelyik értéke nem megfelelő!>");
			}

			// GPS adatok mentése vizsgálat
			if (GetValue(htINI,"GPSDATASAVE","ON"))
			{
				ShowMessage("Debug: Check GPSDATA.TXT");
				// The file is read from the root folder. When it is missing, only a debug warning
				// follows, and the size check or the move below then fails into a catch.
				FileInfo GPSFile = new FileInfo(@"\GPSDATA.TXT");
				if (!GPSFile.Exists) ShowMessage("Figyelmeztetés!\n<A GPSDATA.TXT nem található!>");

				try 
				{
					ShowMessage("Debug: Check GPSDATA.TXT size");
					// When GPSDSIZELIMIT is set, the file moves only if its length is at least
					// that many bytes; without the key it is always moved.
					if ((!htINI.ContainsKey("GPSDSIZELIMIT")) ||
						(Convert.ToInt64(htINI["GPSDSIZELIMIT"].ToString())<=GPSFile.Length))
					{
						try
						{
							DateTime SaveDateTime = System.DateTime.Now;
							// GPSDNAMEBY=FILEDATE names the target by the file's last write time
							// instead of the current time.
							if (GetValue(htINI,"GPSDNAMEBY","FILEDATE")) SaveDateTime = GPSFile.LastWriteTime;

							// GetValue upper-cases the save path, so "{yy}" works like "{YY}". A
							// four-digit year gives its last two digits for {Y}, and month 3
							// becomes "03" for {M}.
							Sor = GetValue(htINI,"GPSDSAVEPATH").Trim();
							Sor = Sor.Replace("{YY}",SaveDateTime.Year.ToString());
							Sor = Sor.Replace("{Y}",SaveDateTime.Year.ToString().Substring(2));
							Sor = Sor.Replace("{M}",SaveDateTime.Month.ToString().PadLeft(2,'0'));
							Sor = Sor.Replace("{D}",SaveDateTime.Day.ToString().PadLeft(2,'0'));
							Sor = Sor.Replace("{H}",SaveDateTime.Hour.ToString().PadLeft(2,'0'));
							Sor = Sor.Replace("{I}",SaveDateTime.Minute.ToString().PadLeft(2,'0'));
							Sor = Sor.Replace("{S}",SaveDateTime.Second.ToString().PadLeft(2,'0'));

							ShowMessage("Debug: Move GPSDATA.TXT");
							// MoveTo throws when the target already exists or the path is empty;
							// the inner catch then only shows the message.
							GPSFile.MoveTo(Sor);
						}
						catch (Exception ex)
						{
							ShowMessage("Figyelmeztetés!\n<" + ex.Message + ">");
						}
					}
				}
				catch
				{
					ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:GPSDSIZELIMIT értéke nem megfelelő!>");
				}
			}
			else ShowMessage("Figyelmeztetés!\n<Az AMTool.ini:GPSDSAVEPATH tiltva, nincs mentés!>");

			// AMTool start - NotFastStart
			if (SafeMemMode)
			{
				ShowMessage("Debug: CreateProcess - Not FastStart");
				// In the default mode the program starts only here, after every setting change has
				// been made.
				if (!ProcHandle.CreateProcess(AMFile,"",false)) 
				{
					MessageBox.Show("Error!\n<Application start error!>\n" + AMFile,"AMTool");
					return;
				}
			}


			// Nightvision mód záró indítása
			if (bNightVision)
			{
				try 
				{
					ShowMessage("Debug: Set NightVision");
					// This runs after the program start so that its window can be found. A false
					// return is turned into an exception only to reach the shared warning.
					if (!BthToggleRadio.BthRadio.AMNightVisionOn(AMDelay)) throw new Exception("A NightVision mód bekapcsolása nem sikerült!");
				}	
				catch(Exception ex)
				{
					ShowMessage("Figyelmeztetés!\n<" + ex.Message + ">");
				}	
			}

		

			// Programvárás és régi  értékek visszaállítása
			if (!RestoreMode) ShowMessage("Debug: AMTool Exit");
			else
			{
				// Blocks until the started program exits. WaitForProcess also returns false on a
				// non-zero exit code, which only raises a warning, and the restore continues.
				ShowMessage("Debug: RestoreMode ON");

				// AeroMap befejeztéig várunk
				if (!ProcHandle.WaitForProcess()) ShowMessage("Figyelmeztetés!\n<Az alkalmazás hibával állt le!>");

				// Hangerő visszállítása
				if (OldVolume!=-1) 
				{
					try
					{
						ShowMessage("Debug: Restore Volume");
						waveOutSetVolume(IntPtr.Zero,OldVolume);
					}
					catch
					{
						ShowMessage("Figyelmeztetés!\n<VOLUME érték visszaállítása nem sikerült!>");
					}
				}
		
				// Backlight visszállítása
				if (BacklightManagement)
				{
					try
					{
						ShowMessage("Debug: Restore BackLight");
						// Only values saved earlier (not -1) are written back, and the same event
						// is set again to announce them.
						int key2 = Reg.Registry.OpenKey(Reg.Registry.RootKey.HKEY_CURRENT_USER,@"ControlPanel\Backlight");
						if (key2!=0)
						{
							if (BacklightSettingsACTimeout!=-1) 
								Reg.Registry.SetValue(key2,"ACTimeout",BacklightSettingsACTimeout);
							if (BacklightSettingsACBacklightOnTap!=-1) 
								Reg.Registry.SetValue(key2,"ACBacklightOnTap",BacklightSettingsACBacklightOnTap);
							if (BacklightSettingsBatteryTimeout!=-1) 
								Reg.Registry.SetValue(key2,"BatteryTimeout",BacklightSettingsBatteryTimeout);
							if (BacklightSettingsBacklightOnTap!=-1) 
								Reg.Registry.SetValue(key2,"BacklightOnTap",BacklightSettingsBacklightOnTap);
							Reg.Registry.CloseKey(ref key2);

							// jelentést küldünk a rendszernek
							IntPtr hEvent = CreateEvent(IntPtr.Zero, false, false, "BackLightChangeEvent");
							if (hEvent != IntPtr.Zero)
							{
								EventModify(hEvent, EVENT.SET);
								CloseHandle(hEvent);
							}
						}
					}
					catch
					{
						ShowMessage("Figyelmeztetés!\n<BACKLIGHTMANAGEMENT értékek visszaállítása nem sikerült!>");
					}
				}
		
				// Power visszállítása
				if (PowerManagement)
				{
					try
					{
						ShowMessage("Debug: Restore Power");
						// Each saved timeout is passed back as uiParam with its Set action.
						if (PowerSettingsExtPowerOff!=-1) 
							SystemParametersInfo(spiSetExternalIdleTimeout,PowerSettingsExtPowerOff,ref PowerSettingsExtPowerOff,spiUpdateIniFile);
						if (PowerSettingsBattPowerOff!=-1) 
							SystemParametersInfo(spiSetBatteryIdleTimeout,PowerSettingsBattPowerOff,ref PowerSettingsBattPowerOff,spiUpdateIniFile);
						if (PowerSettingsWakeupIdleTimeout!=-1) 
							SystemParametersInfo(spiSetWakeupIdleTimeout,PowerSettingsWakeupIdleTimeout,ref PowerSettingsWakeupIdleTimeout,spiUpdateIniFile);
						if (PowerSettingsScreenSaveTimeout!=-1) 
							SystemParametersInfo(spiSetScreenSaveTimeout,PowerSettingsScreenSaveTimeout,ref PowerSettingsScreenSaveTimeout,spiUpdateIniFile);
					}
					catch
					{
						ShowMessage("Figyelmeztetés!\n<POWERMANAGEMENT értékek visszaállítása nem sikerült!>");
					}
				}
 
				ShowMessage("Debug: AMTool Exit");	
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
		}
	}
}
