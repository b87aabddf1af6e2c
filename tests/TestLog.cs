using System.Runtime.CompilerServices;
using Needle.Diagnostics;

namespace Needle.Tests;

static class TestLog
{
	// The code under test logs as it runs; its lines go to the test output, not into the user's data folder.
	[ModuleInitializer]
	internal static void ToConsole() => Log.ConsoleOnly = true;
}
