using Needle.ScreenSaver;

namespace Needle.Tests.Core;

public class ScreenSaverKeeperTests
{
	/// <summary>Windows' screen saver settings as a dictionary.</summary>
	private sealed class FakeSystem : IScreenSaverSystem
	{
		public readonly Dictionary<string, string?> Values = new()
		{
			["SCRNSAVE.EXE"] = @"C:\Windows\system32\Bubbles.scr", ["ScreenSaveActive"] = "1",
			["ScreenSaveTimeOut"] = "300", ["ScreenSaverIsSecure"] = "0",
		};
		/// <summary>
		/// Starts out matching Values: active, 300 seconds, not secure.
		/// </summary>
		public ScreenSaverLive Now = new(true, 300, false);
		/// <summary>
		/// Makes every SetLive fail, as a refused change would.
		/// </summary>
		public bool Refuse;
		/// <summary>
		/// A name not in the dictionary comes back null; the ! only quiets the nullable check.
		/// </summary>
		public string Get(string name) => Values.GetValueOrDefault(name)!;
		public void Set(string name, string value) => Values[name] = value;
		public ScreenSaverLive Live() => Now;
		public bool SetLive(ScreenSaverLive live, bool persist, bool broadcast)
		{
			if (Refuse) return false;
			Now = live;
			return true;
		}
		public string ShortPath(string path) => path;
		public bool PolicySets(string name) => false;
	}

	private sealed class Memory : IScreenSaverMemory
	{
		public ScreenSaverBefore Before { get; set; } = null!;
	}

	/// <summary>
	/// The 10 here comes back as a live timeout of 600, so it is taken in minutes.
	/// </summary>
	private static ScreenSaverWish Wish(bool on = true) => new(on, 10, true, true, @"C:\Needle\Needle.scr", true);

	[Fact]
	public void RegistersNeedlesAndPutsWindowsOwnBack()
	{
		var system = new FakeSystem();
		var memory = new Memory();
		var keeper = new ScreenSaverKeeper(system, memory);

		// Registering keeps Windows' own settings in memory so that switching off can put them
		// back.
		Assert.Equal(ScreenSaverOutcome.Registered, keeper.Apply(Wish()));
		Assert.Equal(@"C:\Needle\Needle.scr", system.Values["SCRNSAVE.EXE"]);
		Assert.Equal(new ScreenSaverLive(true, 600, true), system.Now);
		Assert.NotNull(memory.Before);

		// Switching off restores the kept path and live state, then clears the memory.
		Assert.Equal(ScreenSaverOutcome.Restored, keeper.Apply(Wish(on: false)));
		Assert.Equal(@"C:\Windows\system32\Bubbles.scr", system.Values["SCRNSAVE.EXE"]);
		Assert.Equal(new ScreenSaverLive(true, 300, false), system.Now);
		Assert.Null(memory.Before);
	}

	[Fact]
	public void AnotherScreenSaverPickedInWindowsIsLeftAlone()
	{
		var system = new FakeSystem();
		var memory = new Memory();
		var keeper = new ScreenSaverKeeper(system, memory);
		keeper.Apply(Wish());
		// Another saver picked in Windows after registering is left in place: the keeper reports
		// "changed" and drops what it kept instead of restoring over it.
		system.Values["SCRNSAVE.EXE"] = @"C:\Other.scr";

		Assert.Equal(ScreenSaverOutcome.ChangedOutside, keeper.Apply(Wish()));
		Assert.Equal(@"C:\Other.scr", system.Values["SCRNSAVE.EXE"]);
		Assert.Equal("changed", keeper.Problem);
		Assert.Null(memory.Before);
	}

	[Fact]
	public void TwoRefusalsTripTheFuse()
	{
		var system = new FakeSystem { Refuse = true };
		var keeper = new ScreenSaverKeeper(system, new Memory());
		// Against a system that always refuses, a single Apply ends Tripped and nothing is
		// registered.
		Assert.Equal(ScreenSaverOutcome.Tripped, keeper.Apply(Wish()));
		Assert.Equal("register", keeper.Problem);
		Assert.False(keeper.Registered);
		// Reset starts the count over: the first start failure is let pass, the second trips with
		// "start".
		keeper.Reset();
		Assert.False(keeper.StartFailed());
		Assert.True(keeper.StartFailed());
		Assert.Equal("start", keeper.Problem);
	}

	[Fact]
	public void AMissingScreenSaverFileBlocks()
	{
		var keeper = new ScreenSaverKeeper(new FakeSystem(), new Memory());
		// With the .scr file absent nothing changes, and Blocked says why.
		Assert.Equal(ScreenSaverOutcome.Nothing, keeper.Apply(Wish() with { ScrThere = false }));
		Assert.Equal("missing", keeper.Blocked);
	}
}
