using System.IO.MemoryMappedFiles;
using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>
/// Paints the Windows 11 XAML taskbar from inside Explorer: Needle.TaskbarXaml.dll is loaded into
/// Explorer as a XAML diagnostics tap (InitializeXamlDiagnosticsEx), from a fresh copy so a loaded
/// one never blocks an update. The looks go to it, and its answers come back, through the shared
/// section "Local\Needle.TaskbarXaml": the part's status and found count, the line and theme, the row count, then one row per bar.
/// The part itself is not among the sources: its class id and this section's layout are this side's half
/// of its contract, standing in until the part is built against them.
/// </summary>
public sealed class XamlTaskbar : ITaskbarEngine
{
	const string DllName = "Needle.TaskbarXaml.dll";
	const string Section = @"Local\Needle.TaskbarXaml";
	const int Header = 20, Row = 16;
	static readonly Guid TapClsid = new("6B5C3B1F-8D3A-4E0B-9C35-3D1F0A7E2B41");
	readonly MemoryMappedFile shared = MemoryMappedFile.CreateOrOpen(Section, 4096);

	/// <summary>Whether the part ships beside Needle.</summary>
	public static bool DllPresent => File.Exists(Path.Combine(AppContext.BaseDirectory, DllName));

	static string Copies => Path.Combine(Path.GetTempPath(), "Needle.TaskbarXaml");

	/// <summary>Deletes the copies an earlier run loaded; those still loaded in a running Explorer stay, unless <paramref name="all"/> asks to try them too.</summary>
	public static void CleanCopies(bool all)
	{
		if (!Directory.Exists(Copies)) return;
		foreach (var copy in Directory.EnumerateFiles(Copies, "*.dll"))
			try { File.Delete(copy); }
			catch (Exception) when (!all) { }
			catch (Exception) { }
	}

	/// <summary>The part's own word on how it runs (0 until it says).</summary>
	public int Status => Read(0);

	/// <summary>How many taskbar backgrounds the part found to paint.</summary>
	public int FoundCount => Read(4);

	public bool Applied { get; private set; }

	/// <summary>Loads a fresh copy of the part into Explorer <paramref name="pid"/>; the HRESULT.</summary>
	public Task<int> LoadInto(int pid) => Task.Run(() =>
	{
		Directory.CreateDirectory(Copies);
		var copy = Path.Combine(Copies, $"{Guid.NewGuid():N}.dll");
		File.Copy(Path.Combine(AppContext.BaseDirectory, DllName), copy);
		for (int i = 1; i <= 16; i++)
		{
			int hr = Native.InitializeXamlDiagnosticsEx($"VisualDiagConnection{i}", (uint)pid, null, copy, in TapClsid, null);
			if (hr != unchecked((int)0x800700B7)) return hr;   // ERROR_ALREADY_EXISTS: that connection is taken, the next one tried
		}
		return unchecked((int)0x800700B7);
	});

	public void Apply(IReadOnlyList<(TaskbarBar Bar, TaskbarAppearance Look)> rows, bool hideLine, bool? dark)
	{
		using var view = shared.CreateViewAccessor();
		int count = Math.Min(rows.Count, (4096 - Header) / Row);
		view.Write(8, hideLine ? 1 : 0);
		view.Write(12, dark is null ? -1 : dark.Value ? 1 : 0);
		for (int i = 0; i < count; i++)
		{
			var (bar, look) = rows[i];
			view.Write(Header + i * Row, (long)bar.Handle);
			view.Write(Header + i * Row + 8, (int)look.Mode);
			view.Write(Header + i * Row + 12, look.Argb);
		}
		view.Write(16, count);
		Applied = FoundCount > 0;
	}

	int Read(int at)
	{
		using var view = shared.CreateViewAccessor();
		return view.ReadInt32(at);
	}

	public void Dispose()
	{
		// No rows: the part puts Explorer's own look back.
		Apply([], false, null);
		Applied = false;
		shared.Dispose();
	}
}
