/*
 * Checks that SettingsService values survive Save and Load through the settings file, that a file
 * that fails to parse loads defaults, that ResetToDefaults also writes the defaults, and how
 * BuildSearchUrl escapes a query for each engine. Defaults are read off a new SettingsService.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void Save_and_Load_keep_values_including_site_zoom_and_permissions()
    {
        var s = SettingsService.Load();
        s.HomePage = "https://home.test/";
        s.SearchEngine = "DuckDuckGo";
        s.Language = "ar";
        s.AskWhereToSave = true;
        s.ChromeLayout = ChromeLayout.Standard;
        s.ZoomLevels["wide.test"] = 1.25;
        // Permissions are keyed by origin and permission name joined with a bar.
        s.SitePermissions["https://cam.test|Camera"] = "allow";
        s.Save();

        var loaded = SettingsService.Load();

        Assert.Equal("https://home.test/", loaded.HomePage);
        Assert.Equal("DuckDuckGo", loaded.SearchEngine);
        Assert.Equal("ar", loaded.Language);
        Assert.True(loaded.AskWhereToSave);
        Assert.Equal(1.25, loaded.ZoomLevels["wide.test"]);
        Assert.Equal("allow", loaded.SitePermissions["https://cam.test|Camera"]);
        // DownloadDirectory was never set and loads as the default downloads folder.
        Assert.Equal(AppPaths.DefaultDownloads, loaded.DownloadDirectory);
    }

    [Fact]
    public void A_corrupt_settings_file_loads_defaults()
    {
        // Truncated JSON, cut off mid-value.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"HomePage\": ");

        var s = SettingsService.Load();

        Assert.Equal(new SettingsService().HomePage, s.HomePage);
        Assert.Equal(AppPaths.DefaultDownloads, s.DownloadDirectory);
    }

    [Fact]
    public void ResetToDefaults_restores_and_saves_every_value()
    {
        var s = SettingsService.Load();
        s.HomePage = "https://changed.test/";
        s.TranslateApiKey = "key";
        s.ZoomLevels["a.test"] = 2;
        s.SitePermissions["x|Camera"] = "deny";
        s.Save();

        s.ResetToDefaults();
        // A fresh Load shows the reset was saved, not just applied in memory.
        var loaded = SettingsService.Load();

        var d = new SettingsService();
        Assert.Equal(d.HomePage, loaded.HomePage);
        Assert.Equal("", loaded.TranslateApiKey);
        Assert.Empty(loaded.ZoomLevels);
        Assert.Empty(loaded.SitePermissions);
    }

    [Theory]
    [InlineData("Google", "https://www.google.com/search?q=a%20b%26c%3F")]
    [InlineData("Bing", "https://www.bing.com/search?q=a%20b%26c%3F")]
    [InlineData("Yandex", "https://yandex.com/search/?text=a%20b%26c%3F")]
    [InlineData("", "https://www.google.com/search?q=a%20b%26c%3F")]
    public void BuildSearchUrl_escapes_the_query_for_the_chosen_engine(string engine, string expected)
    {
        var s = new SettingsService { SearchEngine = engine };
        // Space, & and ? become %20, %26 and %3F, so they stay inside the one query parameter.
        Assert.Equal(expected, s.BuildSearchUrl("a b&c?"));
    }
}
