/*
 * Wraps the Windows CE registry functions exported by coredll through platform invoke, and passes
 * key handles around as plain int values. A caller gets a handle from OpenKey or CreateKey and
 * passes it to the query, set and delete methods. It then hands the handle to CloseKey, which
 * zeroes the caller's variable when the close succeeds. Reads first call RegQueryValueExW with no
 * buffer to learn the size, then call it again with a buffer of that size. Native error codes and
 * caught exceptions are written to the console instead of being thrown to the caller.
 */
using System;

namespace Reg
{
	/// <summary>
	/// Summary description for Registry.
	/// </summary>
	public class Registry
	{
		//These are the types of registry values
		private const int REG_NONE		=	0;
		/// <summary>
		/// Type codes handed to RegSetValueExW and compared with the type RegQueryValueExW reports;
		/// each query method decodes the data only when the reported type matches the one it
		/// expects.
		/// </summary>
		private const int REG_SZ		=	1;
		private const int REG_EXPAND_SZ =	2;
		private const int REG_BINARY	=	3;
		private const int REG_DWORD		=	4;

		/// <summary>
		/// CreateKey fills this by casting the raw disposition number from RegCreateKeyExW, so 1
		/// means a new key was made and 2 means an existing one was opened.
		/// </summary>
		public enum KeyDisposition
		{
			REG_CREATED_NEW_KEY		= 1,
			REG_OPENED_EXISTING_KEY	=2
		};

		//These are the RootKey values used
		public enum RootKey : uint
		{
			/// <summary>
			/// Predefined root handles; the numeric value is cast to uint and passed directly as
			/// the hKey argument of the native calls.
			/// </summary>
			HKEY_CLASSES_ROOT		= 0x80000000,
			HKEY_CURRENT_USER		= 0x80000001,
			HKEY_LOCAL_MACHINE		= 0x80000002,
			HKEY_USERS				= 0x80000003
		};


		// This is how the key is opened
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]
		private static extern int RegOpenKeyExW(
			uint						hKey,				// handle to open key - this is the root that key is added to
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpSubKey,  // address of name of subkey to open 
			int							ulOptions,			// reserved
			int							samDesired,			// Access Mask (e.g. Delete, Read, Make etc.)
			ref int						phkResult);			// address to open key handle

		/// <summary>
		/// Unlike the other imports, this one takes the subkey as a char array, which CreateKey
		/// builds by copying the string one character at a time.
		/// </summary>
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]
		private static extern int RegCreateKeyExW(uint hKey,
			char[] lpSubKey, int lpReserved, string lpClass, int dwOptions,
			int samDesired, ref int lpSecurityAttributes, ref int phkResult,
			ref int lpdwDisposition);
		
		// QueryValue - integer
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]
		private static extern int RegQueryValueExW(
			uint						hKey,				// handle to open key - this is the root that key is added to
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpValueName,  // address of name of subkey to open 
			int							lpReserved,			// reserved
			ref int						lpType,				// Type of registry value
			byte[]						lpData,				// value data
			ref int						lpcbData);			// size of value data

		// SetValue
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]	
		private static extern int RegSetValueExW(
			uint						hKey,				// handle to open key - this is the root that key is added to
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpValueName,  // address of name of subkey to open 
			int							lpReserved,			// reserved
			int							lpType,				// Type of registry value
			byte[]						lpData,				// value data
			int							lpcbData);			// size of value data

		
		// Delete value
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]	
		private static extern int RegDeleteValueW(
			uint						hKey,				// handle to open key - this is the root that key is added to
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpValueName);  // address of name of subkey to open 
		
		// Delete key
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]	
		private static extern int RegDeleteKeyW(
			uint						hKey,				// handle to open key - this is the root that key is added to
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpSubKey);  // address of name of subkey to open 


		// Close key
		[System.Runtime.InteropServices.DllImport( "coredll.dll")]
		private static extern int RegCloseKey(  // close down open key handle
			uint						hKey);				// handle to open key - this is the root that key is added to

		/// <summary>
		/// Opens a registry key for reading values
		/// </summary>
		/// <param name="RootKey">Value of the root key or directory that the key will be opened in</param>
		/// <param name="SubKey">The key to open</param>
		/// <returns></returns>
		public static int OpenKey(RootKey RootKey, string SubKey)
		{
			// The handle starts at 0, so if the native call throws, the method returns 0 rather
			// than a handle.
			int hKeyResult	=	0;
			int lReturn		=	0;

			try
			{
				//Open the key
				lReturn = RegOpenKeyExW((uint) RootKey, SubKey, 0, 0, ref hKeyResult);
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception opening key: " + e.Message);
			}

			// A nonzero result is the native error code; it is only logged and hKeyResult is still
			// returned, so callers cannot rely on an exception to detect failure.
			if (lReturn != 0)
				Console.WriteLine("Failed to open key: " + lReturn);

			return hKeyResult;
		}

		/// <summary>
		/// Creates a new registry key
		/// </summary>
		/// <param name="RootKey">The root key where this key should be inserted</param>
		/// <param name="SubKey">The subkey to be created</param>
		/// <param name="KeyClass">The key class.  6 characters max</param>
		/// <param name="Disposition">The disposition of the key, as returned by the flags</param>
		/// <returns></returns>
		public static int CreateKey(RootKey RootKey, string SubKey, string KeyClass, ref KeyDisposition Disposition)
		{
			int		lpKey		=	0;
			int		lpdwDisp	=	0;
			int		lpSecurity	=	0;
			int		lReturn		=	0;
			int		cnt;
			// One element longer than the string, so "Software\X" gives an 11-element array
			// whose last element is the terminating null.
			char[]	cSubKey		=	new char[SubKey.Length+1];

			try
			{
				cnt = SubKey.Length;

				for (int i=0; i<cnt; i++)
					cSubKey[i] = SubKey[i];

				//Try to create the key
				lReturn = RegCreateKeyExW((uint) RootKey, cSubKey, 0, KeyClass, 0, 0, ref lpSecurity, ref lpKey, ref lpdwDisp);
			}
			catch(Exception e)
			{
				// Exceptions are logged and swallowed; lReturn then stays 0, so the success branch
				// below still runs and copies lpdwDisp, still 0, into Disposition.
				Console.WriteLine("Exception creating key: " + e.Message);
			}

			//If the key was not created, then return 0
			if (lReturn != 0)
				Console.WriteLine("Failed to create key: " + lReturn);
			else
				Disposition = (KeyDisposition) lpdwDisp;

			//Return the key
			return lpKey;
		}

		/// <summary>
		/// Returns an integer value from the opened registry key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to query</param>
		/// <returns></returns>
		public static int QueryValueInteger(int hKey, string ValueName)
		{
			// Zero is returned both for a stored DWORD of 0 and for a value of any other type, so
			// the result alone cannot tell the two apart.
			int		type		=	0;
			int		size		=	0;
			byte[]	data		=	null;

			// With a null buffer the native call only reports the data size in size and the value
			// type in type.
			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);

			data = new byte[size];

			// The second call fills the buffer; for a REG_DWORD the size is 4, and BitConverter
			// reads those four bytes in the device's native byte order.
			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);

			//Check the type, if it's not an integer, return 0
			if (type == REG_DWORD)
				return System.BitConverter.ToInt32(data, 0);

			return 0;
		}
		

		/// <summary>
		/// Returns an binary value from the opened registry key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to query</param>
		/// <returns></returns>
		public static byte[] QueryValueBinary(int hKey, string ValueName)
		{
			int		type		=	0;
			int		size		=	0;
			byte[]	data		=	null;
	
			// Same size probe as in QueryValueInteger, so the returned array is exactly size bytes
			// long.
			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);
			data = new byte[size];

			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);

			//Check the type, if it's not binary, return null
			if (type == REG_BINARY)
				return data;

			// null marks any stored type other than REG_BINARY.
			return null;
		}

		/// <summary>
		/// Returns a string value from the opened registry key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to query</param>
		/// <returns></returns>
		public static string QueryValueString(int hKey, string ValueName)
		{
			int		type		=	0;
			int		size		=	0;
			byte[]	data		=	null;
			
			//Query using null in order to get the size of the data
			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);

			System.Console.WriteLine("size: " + size);
			
			//Create a new large enough buffer
			data = new byte[size];
			
			//Reissue the query with the large enough buffer
			RegQueryValueExW((uint) hKey, ValueName, 0, ref type, data, ref size);
			
			//Check the type, return an empty string otherwise
			if (type == REG_SZ || type == REG_EXPAND_SZ)
			{
				// size is in bytes and UTF-16 uses two per character, so a stored "abc" with its
				// terminator (8 bytes) decodes to "abc\0"; TrimEnd with new Char(), the '\0'
				// character, then strips the trailing nulls to give "abc".
				string str = System.Text.Encoding.Unicode.GetString(data, 0, size);

				//String should be null terminated
				return str.TrimEnd(new Char());
			}
			else
				return "";
		}

		/// <summary>
		/// Sets an integer value in an opened key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to set</param>
		/// <param name="Value">The value to place in the opend key's value</param>
		/// <returns></returns>
		public static bool SetValue(int hKey, string ValueName, int Value)
		{
			int		lReturn		=	0;
			// BitConverter yields the four bytes of the int in native byte order, the same layout
			// QueryValueInteger reads back.
			byte[]	data		=	System.BitConverter.GetBytes(Value);

			try
			{
				lReturn = RegSetValueExW((uint) hKey,ValueName, 0, REG_DWORD, data, data.GetLength(0));
				
				//If the function did not succeed, return false
				if (lReturn != 0)
				{
					Console.WriteLine("Failed to set value: " + lReturn);
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception setting value: " + e.Message);
				return false;
			}
			return true;
		}


		/// <summary>
		/// Sets a string value in an opened key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to set</param>
		/// <param name="value">The value to place in the opened key's value</param>
		/// <returns></returns>
		public static bool SetValue(int hKey, string ValueName, string Value)
		{
			int		lReturn;
			byte[] data;
			           
			// Trailing nulls are removed and exactly one is appended, so both "ab\0\0" and "ab"
			// become "ab\0", and the stored string ends with a single terminator.
			Value = Value.TrimEnd(new Char()) + "\0";
            
			data = new Byte[(System.Text.Encoding.Unicode.GetByteCount(Value) + 1)];
			// For "ab\0" GetBytes returns 6 bytes; the next line sets the last of them, the high
			// byte of the terminator, to 0.
			data = System.Text.Encoding.Unicode.GetBytes(Value); 
			data[data.GetUpperBound(0)] = 0;

			try
			{
				// The byte count is the full encoded length including the terminator, and the
				// value is always written as REG_SZ.
				lReturn = RegSetValueExW((uint) hKey,  ValueName, 0, REG_SZ, data, data.GetLength(0));
				
				//If not success, return false
				if (lReturn != 0)
				{
					Console.WriteLine("Failed to set value: " + lReturn);
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception setting value: " + e.Message);
				return false;
			}
			return true;
		}


		/// <summary>
		/// Sets a binary value in an opened key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="ValueName">The name of the value to set</param>
		/// <param name="value">The value to place in the opened key's value</param>
		/// <returns></returns>
		public static bool SetValue(int hKey, string ValueName, byte[] Value)
		{
			try
			{
				int lReturn;

				// The whole array is written as REG_BINARY, and its length is used as the byte
				// count.
				lReturn = RegSetValueExW((uint) hKey, ValueName, 0, REG_BINARY, Value, Value.GetLength(0));
				
				//Check the return value for success
				if (lReturn != 0)
				{
					Console.WriteLine("Failed to set value key: " + lReturn);
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception setting value: " + e.Message);
				return false;
			}
			return true;
		}



		/// <summary>
		/// Deletes a key value from an opened registry key
		/// </summary>
		/// <param name="hKey">An open registry key</param>
		/// <param name="lpValueName">The name of the value to delete</param>
		/// <returns></returns>
		public static bool DeleteValue(int hKey, string lpValueName)
		{
			try
			{
				int lReturn;

				// Removes only the named value; the open key and its other values stay in place.
				lReturn = RegDeleteValueW((uint) hKey, lpValueName);

				//Check the return value for success			
				if (lReturn != 0)
				{
					Console.WriteLine("Failed to delete value key");
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception deleting value: " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes a registry key
		/// </summary>
		/// <param name="hKey">An open registry key or one of the RootKey enum values</param>
		/// <param name="lpSubKey">Subkey to be deleted</param>
		/// <returns></returns>
		public static bool DeleteKey(int hKey, string lpSubKey)
		{
			try
			{
				int lReturn;

				// RootKey values exceed int.MaxValue, so a caller passing one must cast it with
				// unchecked; the uint cast here restores the original bits, for example
				// 0x80000002.
				lReturn = RegDeleteKeyW((uint) hKey, lpSubKey);

				//Check the return value for success
				if (lReturn != 0)
				{
					Console.WriteLine("Failed to delete key");
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Failed to delete key: " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Closes an opened registry key.
		/// </summary>
		/// <param name="hKey">Open registry key to close</param>
		/// <returns></returns>
		public static bool CloseKey(ref int hKey)
		{
			int lReturn;
			
			//Check the return value for success
			lReturn = RegCloseKey((uint) hKey);
			// On failure the handle is left in hKey, so the caller still holds it.
			if (lReturn != 0)
				return false;
			else
			{
				// Clearing the caller's variable through ref means a later CloseKey on it passes 0
				// rather than the handle that was just closed.
				hKey = 0;
				return true;
			}
		}

		/// <summary>
		/// Converts a string into an enum value for root keys
		/// </summary>
		/// <param name="KeyName">Name of the key to convert into an enum value</param>
		/// <returns></returns>
		public static RootKey RootNameToValue(string KeyName)
		{
			// Each comparison is exact and case sensitive against the enum member names, so
			// "HKEY_USERS" maps to 0x80000003 while "hkey_users" falls through; any unmatched name
			// yields the value 0, which is none of the members.
			if (KeyName.Equals(RootKey.HKEY_LOCAL_MACHINE.ToString()))
				return RootKey.HKEY_LOCAL_MACHINE;
			else if (KeyName.Equals(RootKey.HKEY_CLASSES_ROOT.ToString()))
				return RootKey.HKEY_CLASSES_ROOT;
			else if (KeyName.Equals(RootKey.HKEY_CURRENT_USER.ToString()))
				return RootKey.HKEY_CURRENT_USER;
			else if (KeyName.Equals(RootKey.HKEY_USERS.ToString()))
				return RootKey.HKEY_USERS;
			else
				return (RootKey) 0;
		}
	}
}
