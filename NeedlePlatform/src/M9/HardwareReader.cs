using System.Runtime.InteropServices;
using Needle.Hardware;

namespace Needle.Platform.M9;

/// <summary>
/// The machine's figures for the hardware face, read the way Task Manager reads them: the processor from the
/// system's times, the graphics chip and the disk from performance counters, the memory from its status, the
/// network from the interface table. Each read covers the time since the last; the first is primed here.
/// </summary>
public sealed class HardwareReader : IDisposable
{
	const uint PdhFmtDouble = 0x200, PdhMoreData = 0x800007D2, MibIfTableRaw = 1, IfOperStatusUp = 1;

	// Where MIB_IF_ROW2 keeps what a NetRow takes, and its size: the table's rows start 8 bytes in.
	const int RowSize = 1352, TypeAt = 1128, FlagsAt = 1152, OperAt = 1156, InAt = 1208, OutAt = 1280;

	readonly NetMeter net = new();
	readonly nint query, gpu, disk;
	CpuTimes cpu;

	public HardwareReader()
	{
		// Both counters are rates: the query is collected once now, so the first read has a period.
		if (PdhOpenQueryW(null, 0, out query) != 0) return;
		PdhAddEnglishCounterW(query, @"\GPU Engine(*)\Utilization Percentage", 0, out gpu);
		PdhAddEnglishCounterW(query, @"\PhysicalDisk(_Total)\% Idle Time", 0, out disk);
		PdhCollectQueryData(query);
		Times(out cpu);
		Net();
	}

	/// <summary>What the machine did since the last read; a figure that can't be had is null.</summary>
	public HardwareSnapshot Read()
	{
		if (query != 0) PdhCollectQueryData(query);
		var before = cpu;
		var hasCpu = Times(out cpu);
		var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
		var hasMemory = GlobalMemoryStatusEx(ref memory) && memory.Total > 0;
		var used = memory.Total - memory.Available;
		var rates = Net();
		return new HardwareSnapshot
		{
			Cpu = hasCpu ? CpuLoad.Percent(before, cpu) : null,
			Gpu = GpuEngines.Busiest(Instances(gpu))?.Load,
			Ram = hasMemory ? 100.0 * used / memory.Total : null,
			// Task Manager's active time: the part of the period the disk wasn't idle.
			Disk = Value(disk) is { } idle ? Math.Clamp(100 - idle, 0, 100) : null,
			RamUsed = hasMemory ? used : 0,
			RamTotal = hasMemory ? memory.Total : 0,
			Down = rates?.In,
			Up = rates?.Out,
		};
	}

	static bool Times(out CpuTimes times)
	{
		var read = GetSystemTimes(out var idle, out var kernel, out var user);
		times = new CpuTimes(idle, kernel, user);
		return read;
	}

	/// <summary>The interfaces' octet counts through the meter: bytes a second since the last read.</summary>
	(double In, double Out)? Net()
	{
		if (GetIfTable2Ex(MibIfTableRaw, out var table) != 0) return null;
		try
		{
			var rows = new List<NetRow>();
			for (int i = 0, n = Marshal.ReadInt32(table); i < n; i++)
			{
				var row = table + 8 + i * RowSize;
				var flags = Marshal.ReadByte(row, FlagsAt);
				rows.Add(new NetRow((ulong)Marshal.ReadInt64(row), (uint)Marshal.ReadInt32(row, TypeAt),
					(uint)Marshal.ReadInt32(row, OperAt) == IfOperStatusUp, (flags & 1) != 0, (flags & 2) != 0,
					(ulong)Marshal.ReadInt64(row, InAt), (ulong)Marshal.ReadInt64(row, OutAt)));
			}
			return net.Sample(rows, Environment.TickCount64);
		}
		finally { FreeMibTable(table); }
	}

	/// <summary>Every instance of a wildcard counter with its value, as the GPU engines are read.</summary>
	static List<(string Instance, double Value)> Instances(nint counter)
	{
		var found = new List<(string, double)>();
		uint size = 0;
		if (counter == 0 || PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref size, out _, 0) != PdhMoreData) return found;
		var buffer = Marshal.AllocHGlobal((int)size);
		try
		{
			if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref size, out var count, buffer) != 0) return found;
			// PDH_FMT_COUNTERVALUE_ITEM_W: the name, the status, the double.
			for (var i = 0; i < count; i++)
			{
				var item = buffer + i * 24;
				if (Marshal.ReadInt32(item, 8) == 0)
					found.Add((Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "", BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16))));
			}
		}
		finally { Marshal.FreeHGlobal(buffer); }
		return found;
	}

	static double? Value(nint counter) =>
		counter != 0 && PdhGetFormattedCounterValue(counter, PdhFmtDouble, out _, out var value) == 0 && value.Status == 0 ? value.Double : null;

	public void Dispose()
	{
		if (query != 0) PdhCloseQuery(query);
	}

	[StructLayout(LayoutKind.Sequential)]
	struct MemoryStatus
	{
		public uint Length, Load;
		public ulong Total, Available, TotalPage, AvailablePage, TotalVirtual, AvailableVirtual, AvailableExtended;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct CounterValue
	{
		public uint Status;
		public double Double;
	}

	[DllImport("kernel32.dll")]
	static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

	[DllImport("kernel32.dll")]
	static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

	[DllImport("iphlpapi.dll")]
	static extern uint GetIfTable2Ex(uint level, out nint table);

	[DllImport("iphlpapi.dll")]
	static extern void FreeMibTable(nint table);

	[DllImport("pdh.dll", CharSet = CharSet.Unicode)]
	static extern uint PdhOpenQueryW(string? source, nint user, out nint query);

	[DllImport("pdh.dll", CharSet = CharSet.Unicode)]
	static extern uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);

	[DllImport("pdh.dll")]
	static extern uint PdhCollectQueryData(nint query);

	[DllImport("pdh.dll", CharSet = CharSet.Unicode)]
	static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, out uint count, nint items);

	[DllImport("pdh.dll")]
	static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out CounterValue value);

	[DllImport("pdh.dll")]
	static extern uint PdhCloseQuery(nint query);
}
