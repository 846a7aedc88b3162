/*
 * Holds the browser's preferences as plain properties and persists the whole object as indented
 * JSON at AppPaths.SettingsFile. Load builds an instance from that file, or a default instance
 * when the file is missing or unreadable, and fills a blank download directory with
 * AppPaths.DefaultDownloads on both paths. SetChromeLayout and NotifyChromeChanged save first and
 * then raise ChromeLayoutChanged. Every other property is written to disk only when a caller
 * invokes Save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wamdah.Services;

/// <summary>Settings persisted to disk with a live-update event.</summary>
public sealed class SettingsService
{
    /// <summary>
    /// These serializer options are shared by Load and Save. Enums such as ChromeLayout are written
    /// by name rather than by number, and null-valued properties are left out on write.
    /// </summary>
    [JsonIgnore]
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The property initializers double as defaults. A property missing from the saved JSON keeps
    /// its initializer value after deserialization, and ResetToDefaults copies these values from a
    /// fresh instance.
    /// </summary>
    public string HomePage { get; set; } = "https://www.google.com";
    public string SearchEngine { get; set; } = "Google";
    public bool RestoreSession { get; set; } = true;
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "System";
    public double DefaultZoom { get; set; } = 1.0;

    // Chrome layout
    public ChromeLayout ChromeLayout { get; set; } = ChromeLayout.Standard;
    /// <summary>
    /// SetChromeLayout and NotifyChromeChanged raise this after saving. It is an event, not a
    /// property, so it is never written into the JSON.
    /// </summary>
    public event EventHandler? ChromeLayoutChanged;
    public bool ShowBookmarksBar { get; set; } = true;
    public bool ShowStatusBar { get; set; } = true;

    // Security & Privacy
    public bool HttpsOnly { get; set; } = true;
    public bool BlockTrackers { get; set; } = true;
    public bool UseWebView2PasswordAutosave { get; set; } = false;
    public Dictionary<string, string> SitePermissions { get; set; } = new();

    // Performance
    public int TabSleepMinutes { get; set; } = 10;
    public bool MemorySaverEnabled { get; set; } = true;
    public bool AggressiveMemoryFlags { get; set; } = false;
    public string EngineArguments { get; set; } = "";

    // Advanced
    public static readonly string[] RenderingModes = { "Auto", "Hardware", "Software" };
    public string RenderingMode { get; set; } = "Auto";

    // Downloads
    public string DownloadDirectory { get; set; } = "";
    public bool AskWhereToSave { get; set; } = false;

    // Translate
    public string TranslateProvider { get; set; } = "Free"; // Free | Azure
    public string TranslateApiKey { get; set; } = "";
    public string TranslateRegion { get; set; } = "";
    public string TranslateTargetLanguage { get; set; } = "en";

    // Per-site zoom (host → factor)
    public Dictionary<string, double> ZoomLevels { get; set; } = new();

    /// <summary>
    /// These are the names BuildSearchUrl recognizes. Any other SearchEngine value produces a
    /// Google URL there.
    /// </summary>
    public static readonly string[] SearchEngines =
        { "Google", "Bing", "DuckDuckGo", "Brave", "Yandex" };

    /// <summary>Loads saved settings, falling back to defaults on any problem.</summary>
    public static SettingsService Load()
    {
        try
        {
            // A missing file is not an error. Control drops through to the default instance below.
            if (File.Exists(AppPaths.SettingsFile))
            {
                var loaded = JsonSerializer.Deserialize<SettingsService>(
                    File.ReadAllText(AppPaths.SettingsFile), Opts);
                if (loaded != null)
                {
                    // The initializer's empty string is replaced too, so an instance returned by
                    // Load never carries a blank download path.
                    if (string.IsNullOrWhiteSpace(loaded.DownloadDirectory))
                        loaded.DownloadDirectory = AppPaths.DefaultDownloads;
                    return loaded;
                }
            }
        }
        catch (Exception ex) { Log.Error("Settings load failed, using defaults", ex); }
        // This line is reached when the file is missing, when it deserializes to null, or when a
        // read or parse exception was caught and logged.
        return new SettingsService { DownloadDirectory = AppPaths.DefaultDownloads };
    }

    /// <summary>Persists settings to disk.</summary>
    public void Save()
    {
        // Failures are logged and swallowed, so callers cannot tell whether the write succeeded.
        try { File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Opts)); }
        catch (Exception ex) { Log.Error("Settings save failed", ex); }
    }

    /// <summary>Restores defaults and saves.</summary>
    public void ResetToDefaults()
    {
        // A fresh instance supplies the initializer defaults. DownloadDirectory gets
        // AppPaths.DefaultDownloads instead, matching Load. Only data properties are reassigned,
        // so event subscribers stay attached, and no change event is raised.
        var d = new SettingsService();
        HomePage = d.HomePage; SearchEngine = d.SearchEngine; RestoreSession = d.RestoreSession;
        Language = d.Language; Theme = d.Theme; DefaultZoom = d.DefaultZoom;
        ChromeLayout = d.ChromeLayout; ShowBookmarksBar = d.ShowBookmarksBar; ShowStatusBar = d.ShowStatusBar;
        HttpsOnly = d.HttpsOnly; BlockTrackers = d.BlockTrackers; UseWebView2PasswordAutosave = d.UseWebView2PasswordAutosave;
        SitePermissions = new();
        TabSleepMinutes = d.TabSleepMinutes; MemorySaverEnabled = d.MemorySaverEnabled; AggressiveMemoryFlags = d.AggressiveMemoryFlags; EngineArguments = d.EngineArguments;
        RenderingMode = d.RenderingMode;
        DownloadDirectory = AppPaths.DefaultDownloads; AskWhereToSave = d.AskWhereToSave;
        TranslateProvider = d.TranslateProvider; TranslateApiKey = d.TranslateApiKey; TranslateRegion = d.TranslateRegion; TranslateTargetLanguage = d.TranslateTargetLanguage;
        ZoomLevels = new();
        Save();
    }

    public void SetChromeLayout(ChromeLayout layout)
    {
        // Setting the layout that is already current does nothing: there is no save and no event.
        if (ChromeLayout == layout) return;
        ChromeLayout = layout;
        Save();
        ChromeLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Call after toggling bar/status visibility; saves and raises ChromeLayoutChanged.</summary>
    public void NotifyChromeChanged()
    {
        // Unlike SetChromeLayout, this saves and raises the event unconditionally, even when
        // nothing changed.
        Save();
        ChromeLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public string BuildSearchUrl(string query)
    {
        // The query is percent-encoded so it stays one parameter; for example, "c# tips" becomes
        // "c%23%20tips". Yandex takes the query as "text" rather than "q".
        string q = Uri.EscapeDataString(query);
        return SearchEngine switch
        {
            "Bing" => $"https://www.bing.com/search?q={q}",
            "DuckDuckGo" => $"https://duckduckgo.com/?q={q}",
            "Brave" => $"https://search.brave.com/search?q={q}",
            "Yandex" => $"https://yandex.com/search/?text={q}",
            _ => $"https://www.google.com/search?q={q}",
        };
    }
}
