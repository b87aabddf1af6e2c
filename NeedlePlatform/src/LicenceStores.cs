using System.Globalization;
using Microsoft.Win32;
using Needle.Licensing;
using Needle.Storage;

namespace Needle.Platform;

/// <summary>
/// Where the licence keeps its numbers (trial start, seats, their tags): a file in NeedleData and the
/// user's registry, so losing one doesn't lose them. And the machine ids a device is named by.
/// </summary>
public static class LicenceStores
{
	public static IReadOnlyList<IKeptNumbers> Places() =>
		[new FileNumbers(NeedleData.LicenceStateFile), new RegistryNumbers(@"Software\Needle\Licence")];

	/// <summary>The device ids: firmware uuid, then machine guid, then the number this install keeps in <paramref name="places"/>.</summary>
	public static DeviceIds Ids(IReadOnlyList<IKeptNumbers> places) =>
		LicenceDevice.Choose(SystemUuid(), MachineGuid(), () => LicenceDevice.InstallId(places));

	/// <summary>HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid, from the 64-bit view; null when unreadable.</summary>
	public static string? MachineGuid()
	{
		try
		{
			using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return key?.GetValue("MachineGuid") as string;
		}
		catch (Exception) { return null; }
	}

	/// <summary>The SMBIOS system uuid (GetSystemFirmwareTable 'RSMB'); null when the firmware gives none.</summary>
	public static string? SystemUuid()
	{
		const uint Rsmb = 0x52534D42;
		try
		{
			uint size = Native.GetSystemFirmwareTable(Rsmb, 0, null, 0);
			if (size == 0) return null;
			var raw = new byte[size];
			return Native.GetSystemFirmwareTable(Rsmb, 0, raw, size) == 0 ? null : LicenceDevice.SystemUuid(raw);
		}
		catch (Exception) { return null; }
	}

	/// <summary>Numbers kept as invariant text values under one HKCU key.</summary>
	sealed class RegistryNumbers(string path) : IKeptNumbers
	{
		public double? Get(string account)
		{
			using var key = Registry.CurrentUser.OpenSubKey(path);
			return key?.GetValue(account) is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
		}

		public void Set(string account, double value)
		{
			using var key = Registry.CurrentUser.CreateSubKey(path, true);
			key.SetValue(account, value.ToString("R", CultureInfo.InvariantCulture));
		}
	}
}
