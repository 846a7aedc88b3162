using Microsoft.Web.WebView2.Core;

namespace Wamdah.Services;

/// <summary>
/// Creates CoreWebView2Environment instances. Normal mode shares one environment for the
/// whole app; incognito mode creates a fresh environment with a RANDOM per-window folder,
/// so two incognito windows cannot block each other's files.
/// </summary>
public static class WebViewFactory
{
    private static CoreWebView2Environment? _normal;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // Renderer/GPU flags (restart the app to take effect).
    static string BrowserArgs(bool memorySaver)
    {
        // A non-empty custom argument string replaces every generated flag, including the
        // rendering and memory-saver ones below.
        var custom = App.Settings.EngineArguments?.Trim() ?? "";
        if (!string.IsNullOrEmpty(custom)) return custom;
        var args = new List<string>();
        // A null mode counts as "Auto"; every value except "software" adds no flag.
        switch ((App.Settings.RenderingMode ?? "Auto").ToLowerInvariant())
        {
            case "software": args.Add("--disable-gpu-rasterization"); break;
            case "hardware":
            default: break;
        }
        // Both the memory saver and the aggressive setting must be on; either one alone adds
        // nothing.
        if (memorySaver && App.Settings.AggressiveMemoryFlags)
        {
            args.Add("--process-per-site");
            args.Add("--renderer-process-limit=6");
        }
        return string.Join(" ", args);
    }

    static CoreWebView2EnvironmentOptions Options(bool memorySaver)
    {
        // The engine language follows the app's layout direction: right-to-left gets "ar",
        // everything else "en".
        var opt = new CoreWebView2EnvironmentOptions { Language = Loc.IsRtl ? "ar" : "en" };
        var args = BrowserArgs(memorySaver);
        // Left unset when empty, so the runtime uses its own defaults rather than an empty
        // argument string.
        if (!string.IsNullOrEmpty(args)) opt.AdditionalBrowserArguments = args;
        return opt;
    }

    // The shared normal-mode environment (profile folder). Tuned flags first; if the
    // runtime rejects them, fall back to defaults so the app always opens.
    public static async Task<CoreWebView2Environment> GetNormalAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // Checked under the gate, so concurrent first callers share a single environment
            // instead of each creating one.
            if (_normal is not null) return _normal;
            var args = BrowserArgs(App.Settings.MemorySaverEnabled);
            Log.Info($"Creating WebView2 environment. Profile={AppPaths.Profile} Args={args}");
            try
            {
                _normal = await CoreWebView2Environment.CreateWithOptionsAsync(
                    "", AppPaths.Profile, Options(App.Settings.MemorySaverEnabled));
                Log.Info("WebView2 environment created");
            }
            catch (Exception ex)
            {
                Log.Error("Tuned environment failed, retrying with defaults", ex);
                // A failure here is not caught and propagates to the caller with _normal still
                // null, so the next call tries again.
                _normal = await CoreWebView2Environment.CreateWithOptionsAsync(
                    "", AppPaths.Profile, new CoreWebView2EnvironmentOptions());
                Log.Info("WebView2 environment created with default options");
            }
            return _normal;
        }
        finally { Gate.Release(); }
    }

    /// <summary>Creates an isolated environment + folder for one incognito window.</summary>
    public static async Task<(CoreWebView2Environment env, string folder)> CreateIncognitoAsync()
    {
        // Twelve hex characters of a new GUID give each window its own folder name, e.g.
        // "s-3f2a9c0b1d4e".
        var folder = Path.Combine(AppPaths.IncognitoRoot, "s-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        var env = await CoreWebView2Environment.CreateWithOptionsAsync(
            "", folder, Options(App.Settings.MemorySaverEnabled));
        return (env, folder);
    }

    // Best-effort removal of an incognito folder after its window closes; retries while
    // the browser process releases file handles.
    public static void WipeIncognitoFolder(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return;
        // Fire-and-forget: the caller returns at once and never sees whether the delete worked.
        _ = Task.Run(async () =>
        {
            // Up to 10 tries 500 ms apart, about five seconds in all, before giving up and
            // logging.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // A folder that is already gone counts as success.
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); return; }
                catch { await Task.Delay(500); }
            }
            Log.Error($"Could not wipe incognito folder: {folder}");
        });
    }
}
