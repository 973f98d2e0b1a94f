using System;
using System.Runtime.InteropServices;

namespace Proc
{

	/// <summary>
	/// Laid out to match the native PROCESS_INFORMATION structure, which CreateProcess fills in.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class ProcessInfo
	{
		public IntPtr hProcess;
		public IntPtr hThread;
		public Int32 ProcessId;
		public Int32 ThreadId;
	}


	internal class ProcHandle
	{

		/// <summary>
		/// Holds the handles of the last started process for WaitForProcess. It is null until
		/// CreateProcess runs.
		/// </summary>
		private static ProcessInfo pi=null;


		[DllImport("coredll.dll")]
		extern static int CreateProcess(
			string imageName,                  // file name
			string cmdLine,                    // command line
			IntPtr lpProcessAttributes,        // process attributes
			IntPtr lpThreadAttributes,         // thread attributes  
			Int32 boolInheritHandles,          // handle inheritance option
			Int32 dwCreationFlags,             // creation flags
			IntPtr lpEnvironment,              // new environment block
			IntPtr lpszCurrentDir,             // current directory name
			IntPtr lpsiStartInfo,              // startup information
			ProcessInfo pi                     // process information
			);

		[DllImport("coredll.dll")]
		extern static int GetExitCodeProcess(IntPtr hProcess, out int exitcode);

		[DllImport("coredll.dll")]
		extern static int CloseHandle(IntPtr hProcess);

		[DllImport("coredll.dll")]
		extern static int WaitForSingleObject(IntPtr Handle, Int32 Wait);

		[DllImport("coredll.dll", SetLastError=true)]
		extern static int CreateMutex(
			IntPtr lpMutexAttributes, 
			bool InitialOwner, 
			string MutexName
			);  

		public static bool CreateProcess(string ExeName,string CmdLine,bool waiting)
		{
			pi = new ProcessInfo();

			if (CreateProcess(
				ExeName,
				CmdLine,
				IntPtr.Zero,
				IntPtr.Zero,
				0,
				0,
				IntPtr.Zero,
				IntPtr.Zero,
				IntPtr.Zero,
				pi)==0) return false;
			
			// Without waiting, the handles stay open in pi until WaitForProcess is called.
			if (!waiting) return true; 
			return WaitForProcess();
		}

		public static bool WaitForProcess()
		{
			// Returns false when no process was ever started. Both handles are closed whichever
			// way the exit code read goes.
			if (pi==null) return false;

			Int32 WaitInfinit = -1;

			// -1 stands for an infinite wait, so this returns only once the process has exited.
			WaitForSingleObject(pi.hProcess, WaitInfinit); 
			int exitCode=0;
			if (GetExitCodeProcess(pi.hProcess, out exitCode) == 0)
			{
				CloseHandle(pi.hThread);  
				CloseHandle(pi.hProcess); 
				return false; 
			}

			CloseHandle(pi.hThread);  
			CloseHandle(pi.hProcess); 
			if (exitCode!=0) return false;
			return true; 
		}



		/// <summary>
		/// The named mutex is never released or closed, so it lasts as long as this process. A
		/// second launch then sees ERROR_ALREADY_EXISTS and exits early.
		/// </summary>
		public static bool IsInstanceRunning()
		{
			int ERROR_ALREADY_EXISTS = 183; 

			if (CreateMutex(IntPtr.Zero, true, "amtool")!=0)
			{
				// Check To see if the error returned was that the mutex already exists. 
				if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
				{
					// The Mutex already exists if the function succeeded but the last error
					// contains the ERROR_ALREADY_EXISTS message.
					return true; 
				}
				else return false;
			}
			return false;
		}
	}
}
