using System.Runtime.CompilerServices;
using Wamdah.Services;
using Xunit;

// One database per process, as the app has, so tests that empty a table run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wamdah.Tests;

/// <summary>
/// Points the user profile at a temporary folder before anything reads AppPaths, so the tests
/// never touch the real profile, and opens the one shared database there.
/// </summary>
internal static class TestProfile
{
    public static string Home { get; private set; } = "";

    public static Database Db => LazyDb.Value;
    private static readonly Lazy<Database> LazyDb = new(Database.Open);

    [ModuleInitializer]
    internal static void Init()
    {
        Home = Directory.CreateTempSubdirectory("wamdah-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // Known folders resolve only when they exist.
        var data = Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Windows does not read these variables for its known folders; stop rather than write into
        // the real profile.
        if (!AppPaths.Root.StartsWith(Home, StringComparison.Ordinal))
            throw new InvalidOperationException("AppPaths does not resolve under the test folder: " + AppPaths.Root);
        AppPaths.EnsureCreated();
        Log.Init();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, recursive: true); } catch { }
        };
    }
}
