using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AMTool.Tests
{
	/// <summary>
	/// Runs the built AMTool.exe under mono as a user does, from a folder of its own (no digits in
	/// its path, since the program guesses its version from them) with its own AMTool.ini and
	/// device folder, on the device stand-in in stubs/.
	/// </summary>
	internal class Device : IDisposable
	{
		public readonly string Folder;
		public readonly string DeviceDir;
		public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
		private static readonly string Repo = FindRepo();

		private static readonly string[] AllOff =
		{
			"RESTOREMODE=OFF", "VOLUME=NONE", "BACKLIGHTMANAGEMENT=OFF", "POWERMANAGEMENT=OFF",
			"BLUETOOTHLAUNCHING=OFF", "AUTONIGHTMODE=OFF", "GPSDATASAVE=OFF"
		};

		/// <summary>Writes AMTool.ini from the given lines, the other features OFF.</summary>
		public Device(params string[] ini)
		{
			string name = new string(Guid.NewGuid().ToByteArray().Select(b => (char) ('a' + b % 26)).ToArray());
			Folder = Path.Combine(Path.GetTempPath(), "amtool-" + name);
			DeviceDir = Path.Combine(Folder, "device");
			Directory.CreateDirectory(DeviceDir);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AMTool.exe"), Path.Combine(Folder, "AMTool.exe"));
			File.Copy(Path.Combine(Repo, "stubs", "mapapp"), Path.Combine(Folder, "mapapp"));
			WriteIni(ini);
			Env["MAPAPP_SECONDS"] = "1";
		}

		public void WriteIni(params string[] ini)
		{
			string[] keys = ini.Select(l => l.Substring(0, l.IndexOf('='))).ToArray();
			File.WriteAllLines(Path.Combine(Folder, "AMTool.ini"),
				AllOff.Where(l => !keys.Contains(l.Substring(0, l.IndexOf('=')))).Concat(ini));
		}

		/// <summary>The path of a file in the test folder as the device writes it.</summary>
		public string DevicePath(string file)
		{
			return Path.Combine(Folder, file).Replace('/', '\\');
		}

		/// <summary>Starts the launcher with the given arguments, null ones left out.</summary>
		public Process Start(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono",
				"AMTool.exe " + string.Join(" ", args.Where(a => a != null).Select(a => "\"" + a + "\"")));
			psi.UseShellExecute = false;
			psi.WorkingDirectory = Folder;
			psi.EnvironmentVariables["CE_DEVICE_DIR"] = DeviceDir;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo, "stubs", "bin");
			foreach (KeyValuePair<string, string> e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
			return Process.Start(psi);
		}

		/// <summary>Runs the launcher to its end and returns how long it took.</summary>
		public TimeSpan Run(params string[] args)
		{
			Stopwatch watch = Stopwatch.StartNew();
			using (Process p = Start(args))
			{
				if (!p.WaitForExit(60000)) p.Kill();
			}
			return watch.Elapsed;
		}

		public string[] Journal
		{
			get
			{
				string path = Path.Combine(DeviceDir, "journal");
				return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
			}
		}

		/// <summary>A number in a text file of the device folder (volume, timeouts/..., bluetooth).</summary>
		public long? Number(string file)
		{
			string path = Path.Combine(DeviceDir, file);
			return File.Exists(path) ? Convert.ToInt64(File.ReadAllText(path).Trim()) : (long?) null;
		}

		public void SetNumber(string file, long value)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(DeviceDir, file)));
			File.WriteAllText(Path.Combine(DeviceDir, file), value + "\n");
		}

		/// <summary>A REG_DWORD value of a registry key (its file holds the type, then the data).</summary>
		public int? RegistryValue(string key, string name)
		{
			string path = Path.Combine(DeviceDir, "registry", key.Replace('\\', '/'), name);
			return File.Exists(path) ? BitConverter.ToInt32(File.ReadAllBytes(path), 4) : (int?) null;
		}

		public void SetRegistryValue(string key, string name, int value)
		{
			string dir = Path.Combine(DeviceDir, "registry", key.Replace('\\', '/'));
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, name), BitConverter.GetBytes(4).Concat(BitConverter.GetBytes(value)).ToArray());
		}

		public bool MapWindowOpen
		{
			get { return File.Exists(Path.Combine(DeviceDir, "windows", "AeroMap")); }
		}

		public void Dispose()
		{
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}

		private static string FindRepo()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}
}
