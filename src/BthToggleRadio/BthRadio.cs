/*
 * Switches the Bluetooth radio through either the Widcomm tray window or the BthUtil mode calls,
 * and sends a command to another program's window once that window appears. BTWidcomm records in
 * bWasBlueToothTurnedOn whether it switched the radio on, so a later disconnect call switches off
 * only what it turned on.
 */
using System;
using System.Runtime.InteropServices;


namespace BthToggleRadio
{
	internal class BthRadio
	{
		
		public enum RadioMode
		{
			Off = 0,
			Connectable = 1,
			Discoverable = 2
		}

		[DllImport("BthUtil.dll")]
		public static extern int BthGetMode(out RadioMode dwMode);
		
		[DllImport("BthUtil.dll")]
		public static extern int BthSetMode(RadioMode dwMode);
		
		[DllImport("coredll.dll")]
		public extern static IntPtr FindWindow(string lpClassName,string lpWindowName);
		
		[DllImport("coredll.dll")]
		public extern static int SendMessage(IntPtr hWnd,int Message,int wParam,int lParam);

		/// <summary>
		/// Returns -1 when the Widcomm key cannot be opened, 1 when its StackMode value can be
		/// read, and 0 when that read throws. BTWidcomm treats 0 as radio off.
		/// </summary>
		public static int GetWidcommStatus()
		{
			int ret = -1;
			int key = Reg.Registry.OpenKey(Reg.Registry.RootKey.HKEY_LOCAL_MACHINE,@"SOFTWARE\Widcomm\BtConfig\General");
			if (key!=0)
			{
				try
				{
					Reg.Registry.QueryValueInteger(key,"StackMode");
					ret = 1;
				}
				catch
				{
					ret = 0;
				}
			}
			if (key!=0) Reg.Registry.CloseKey(ref key);
			return ret;
		}
		
		public static bool AMNightVisionOn(int Delay)
		{
			// Delay becomes a count of 100 ms polls plus one extra second: 2000 gives 30 tries,
			// about three seconds, before the method returns false.
			Delay = (Delay+1000) / 100;
			int WM_COMMAND = 0x0111;
			IntPtr hWnd = IntPtr.Zero;
			while ((0<(Delay--)) && (hWnd==IntPtr.Zero))
			{
				System.Threading.Thread.Sleep(100);
				hWnd = FindWindow(null,"AeroMap");
			}
			if (hWnd==IntPtr.Zero) return false;
			else
			{
				SendMessage(hWnd,WM_COMMAND,0x8048,0);
				return true;
			}
		}

		public static bool bWasBlueToothTurnedOn = false;

		public static int BTWidcomm(bool bConnect)
		{
			int WM_COMMAND = 0x0111;
			if (bConnect)
			{
				int stat = GetWidcommStatus();
				// Negative codes mean no Widcomm key (-1) or no tray window (-2). The radio
				// command is sent only when the status is 0.
				if (stat==-1) return -1;

				IntPtr widComWnd = FindWindow("WCE_BTTRAY","Bluetooth Console");
				if (widComWnd == IntPtr.Zero ) return -2;
				
				if (stat==0)
				{
					SendMessage(widComWnd,WM_COMMAND,0x1002,0);
					System.Threading.Thread.Sleep(1000);
					bWasBlueToothTurnedOn = true;
				}
				return 0;
			}
			else
			{
				if (bWasBlueToothTurnedOn && (GetWidcommStatus()==1))
				{
					IntPtr widComWnd = FindWindow("WCE_BTTRAY","Bluetooth Console");
					if (widComWnd != IntPtr.Zero ) SendMessage(widComWnd,WM_COMMAND,0x1001,0);
				}
				bWasBlueToothTurnedOn = false;
				return 0;
			}
		}
		

		public static int BTMS(bool bConnect)
		{
			RadioMode radioMode = RadioMode.Off;
			int ret = 0;

			ret = BthGetMode(out radioMode);
		
			// The radio is set connectable only when it is off, and switched off only when it is
			// not already off.
			if (bConnect && (radioMode == RadioMode.Off) )
			{
				ret = BthSetMode(RadioMode.Connectable );
			}
			else if (!bConnect && (radioMode != RadioMode.Off)  )
			{
				ret = BthSetMode(RadioMode.Off);
			}
			return 0;
		}
	}
}
