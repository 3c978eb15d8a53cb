using System.Runtime.CompilerServices;

namespace SelraRo.Tests;

/// <summary>
/// On Linux LocalApplicationData follows XDG_DATA_HOME: the client's settings, map cache and downloads
/// of this test run go into one temp folder, set before any test starts.
/// </summary>
internal static class TestDataFolder
{
    public static readonly string Path = Directory.CreateTempSubdirectory().FullName;

    [ModuleInitializer]
    internal static void Use() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
}
