/*
 * Calls the Bluetooth and registry wrappers inside the test process, not through the launcher.
 * Each test points them at its own Device folder by setting CE_DEVICE_DIR in this process's
 * environment before the first call, and reads back what they wrote through Device.
 */
using System;
using BthToggleRadio;
using Reg;
using Xunit;

namespace AMTool.Tests
{
	/// <summary>
	/// The native wrappers called in this process, on a device folder of their own. The tests of
	/// one class run one after another, so the device folder setting is not shared.
	/// </summary>
	public class NativeTests
	{
		[Fact]
		public void BluetoothNeedsWidcommAndItsTrayOrSwitchesTheMsRadio()
		{
			using (Device d = new Device())
			{
				Environment.SetEnvironmentVariable("CE_DEVICE_DIR", d.DeviceDir);
				// With no Widcomm registry key the call gives -1 and journals nothing.
				Assert.Equal(-1, BthRadio.BTWidcomm(true));
				Assert.Empty(d.Journal);

				d.SetRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Widcomm\BtConfig\General", "StackMode", 1);
				// Once the StackMode value exists, the result moves on from -1 to -2.
				Assert.Equal(-2, BthRadio.BTWidcomm(true));

				BthRadio.BTMS(true);
				// BTMS leaves its state as 1 or 0 in the device's bluetooth file, which Number
				// reads back as a long.
				Assert.Equal(1L, d.Number("bluetooth"));
				BthRadio.BTMS(false);
				Assert.Equal(0L, d.Number("bluetooth"));
			}
		}

		[Fact]
		public void RegistryRoundTrip()
		{
			using (Device d = new Device())
			{
				Environment.SetEnvironmentVariable("CE_DEVICE_DIR", d.DeviceDir);
				Registry.KeyDisposition disposition = 0;
				// The disposition is passed by ref and overwritten, so its starting value does not
				// matter.
				int key = Registry.CreateKey(Registry.RootKey.HKEY_CURRENT_USER, @"Software\Test", null, ref disposition);
				Assert.Equal(Registry.KeyDisposition.REG_CREATED_NEW_KEY, disposition);
				Assert.True(Registry.CloseKey(ref key));
				// CloseKey zeroes the handle through its ref parameter.
				Assert.Equal(0, key);
				key = Registry.CreateKey(Registry.RootKey.HKEY_CURRENT_USER, @"Software\Test", null, ref disposition);
				// The same path a second time opens the key instead of creating it.
				Assert.Equal(Registry.KeyDisposition.REG_OPENED_EXISTING_KEY, disposition);

				Assert.True(Registry.SetValue(key, "Int", 42));
				Assert.True(Registry.SetValue(key, "Str", "abc"));
				Assert.True(Registry.SetValue(key, "Bin", new byte[] { 1, 2, 3 }));
				Assert.Equal(42, Registry.QueryValueInteger(key, "Int"));
				Assert.Equal("abc", Registry.QueryValueString(key, "Str"));
				Assert.Equal(new byte[] { 1, 2, 3 }, Registry.QueryValueBinary(key, "Bin"));
				// A value of another type reads as the empty answer of each query.
				Assert.Equal(0, Registry.QueryValueInteger(key, "Str"));
				Assert.Equal("", Registry.QueryValueString(key, "Int"));
				Assert.Null(Registry.QueryValueBinary(key, "Int"));

				Assert.True(Registry.DeleteValue(key, "Int"));
				// A value that is already gone cannot be deleted again, and it then reads as 0.
				Assert.False(Registry.DeleteValue(key, "Int"));
				Assert.Equal(0, Registry.QueryValueInteger(key, "Int"));
				Assert.True(Registry.CloseKey(ref key));

				// The unchecked cast passes the root key as the int handle DeleteKey takes, even
				// where its value lies outside int's range.
				Assert.True(Registry.DeleteKey(unchecked((int) Registry.RootKey.HKEY_CURRENT_USER), @"Software\Test"));
				Assert.Equal(0, Registry.OpenKey(Registry.RootKey.HKEY_CURRENT_USER, @"Software\Test"));
				// Only the subkey is removed; its parent still opens, here spelt in capitals.
				Assert.NotEqual(0, Registry.OpenKey(Registry.RootKey.HKEY_CURRENT_USER, "SOFTWARE"));

				Assert.Equal(Registry.RootKey.HKEY_USERS, Registry.RootNameToValue("HKEY_USERS"));
				// Root names match only in their exact case; an unknown name gives 0.
				Assert.Equal((Registry.RootKey) 0, Registry.RootNameToValue("hkey_users"));
			}
		}
	}
}
