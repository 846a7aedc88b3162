/*
 * Names every folder and file the app uses and holds a small static file logger. Most paths sit
 * under a Wamdah folder in local application data; the bundled blocklist sits beside the
 * executable, and downloads default to the user's Downloads folder. EnsureCreated makes the
 * folders and empties the private-window area. Log.Init must run before anything is logged,
 * because messages are dropped while its file path is empty.
 */
namespace Wamdah.Services;

/// <summary>Where everything lives on disk. Created by <see cref="EnsureCreated"/>.</summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wamdah");

    /// <summary>WebView2 user-data folder for the *normal* profile — cookies, cache, site storage.</summary>
    public static string Profile => Path.Combine(Root, "Profile");

    /// <summary>
    /// Parent of the per-window private-mode user-data folders. Each private window gets its own folder
    /// directly under here (so windows are isolated from one another); the lot is wiped in <see cref="EnsureCreated"/>.
    /// </summary>
    public static string IncognitoRoot => Path.Combine(Root, "Incognito");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string DatabaseFile => Path.Combine(Root, "wamdah.db");          // history, bookmarks, downloads, logins
    public static string VaultMetaFile => Path.Combine(Root, "vault.bin");
    /// <summary>
    /// This file is read from the install folder, not Root, so EnsureCreated neither creates nor
    /// touches it.
    /// </summary>
    public static string BlocklistFile => Path.Combine(AppContext.BaseDirectory, "Data", "blocklist.txt");
    public static string UserBlocklistFile => Path.Combine(Root, "blocklist.user.txt"); // optional: extra hosts the user adds
    public static string LogFile => Path.Combine(Root, "wamdah.log");
    public static string DefaultDownloads => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public static void EnsureCreated()
    {
        // CreateDirectory does nothing for a folder that already exists, so these calls can run on
        // every start.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Profile);
        Directory.CreateDirectory(IncognitoRoot);
        // Last run's private windows died with the process — clear their user-data folders
        // (one per window). Best-effort, folder by folder; something might still hold a lock from a
        // hung instance, and the folders after it are still cleared.
        foreach (var dir in Directory.GetDirectories(IncognitoRoot))
            try { Directory.Delete(dir, recursive: true); }
            catch { /* a folder may still be locked */ }
    }
}

/// <summary>Tiny file logger. Cheap, append-only, cleared on init once it grows past ~1 MB.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string _file = "";

    public static void Init()
    {
        _file = AppPaths.LogFile;
        try
        {
            // A log over 1,000,000 bytes is deleted whole at startup, and the next write starts a
            // new file.
            if (File.Exists(_file) && new FileInfo(_file).Length > 1_000_000)
                File.Delete(_file);
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        if (string.IsNullOrEmpty(_file)) return;
        try
        {
            // Gate serialises appends from different threads so lines do not interleave; any IO
            // error is swallowed, so a logging call never throws.
            lock (Gate)
                File.AppendAllText(_file, $"{DateTime.Now:u} [{level}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
