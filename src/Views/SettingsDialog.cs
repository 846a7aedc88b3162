/*
 * A settings dialog whose controls are loaded once from App.Settings in the constructor and kept
 * as fields. The controls are then placed into section pages that are built only when their
 * navigation entry is first selected, and cached after that. Because the values live in the field
 * controls, switching sections loses nothing. Save runs Apply, which copies every control back
 * into the settings service, persists it, switches language if it changed and refreshes every open
 * window. The reset, clear-data and master-password actions hide this dialog and show their own
 * dialogs on the same XamlRoot. The Opened handler sizes the layout from the window and selects
 * the first section.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Threading.Tasks;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Full settings. Organised in sections so the dialog never becomes an
/// unusable wall of controls. Applies immediately on Save.
/// </summary>
public sealed class SettingsDialog : ContentDialog
{
    /// <summary>
    /// Each control is created once and keeps its value for the dialog's lifetime. Section pages
    /// only host these controls, and Apply reads all of them, including ones whose page was never
    /// opened, since LoadControls has already filled them from the saved settings.
    /// </summary>
    private readonly TextBox _homePage = new();
    private readonly ToggleSwitch _restore = new();
    private readonly ComboBox _searchEngine = new();
    private readonly ComboBox _theme = new();
    private readonly ComboBox _zoom = new();
    private readonly ComboBox _language = new();
    private readonly ComboBox _provider = new();
    private readonly PasswordBox _apiKey = new();
    private readonly TextBox _region = new();
    private readonly ComboBox _translateTarget = new();
    private readonly ToggleSwitch _httpsOnly = new();
    private readonly ToggleSwitch _blockTrackers = new();
    private readonly ToggleSwitch _pwAutosave = new();
    private readonly ToggleSwitch _memorySaver = new();
    /// <summary>
    /// The range is 0 to 240 minutes. A NumberBox reports NaN when its text is cleared, and Apply
    /// turns that into 0.
    /// </summary>
    private readonly NumberBox _tabSleep = new() { Minimum = 0, Maximum = 240, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
    private readonly ComboBox _rendering = new();
    private readonly ToggleSwitch _aggressive = new();
    private readonly TextBox _engineArgs = new() { AcceptsReturn = false };
    private readonly TextBox _downloadDir = new();
    private readonly ToggleSwitch _askWhere = new();

    /// <summary>
    /// Maps each navigation ListViewItem to its built page, so a page is constructed at most once
    /// per dialog.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<object, FrameworkElement> _pages = [];
    private readonly ListView _nav = new();
    private readonly ContentControl _host = new();
    private readonly ScrollViewer _scroller = new();
    private readonly Grid _shell = new();

    public SettingsDialog()
    {
        var s = App.Settings;
        LoadControls(s);

        // Navigation rail and the page that belongs to it. One thing at a
        // time; the dialog itself never exceeds the window.
        (string, string, Func<FrameworkElement>)[] sections = new (string, string, Func<FrameworkElement>)[]
        {
            (Loc.T("settings.startup"), "\uE7E8", BuildStartup),
            (Loc.T("settings.searchEngine"), "\uE721", BuildSearch),
            (Loc.T("settings.defaultBrowser"), "\uE774", BuildDefaultBrowser),
            (Loc.T("settings.appearance"), "\uE790", BuildAppearance),
            (Loc.T("settings.security"), "\uE72E", BuildPrivacy),
            (Loc.T("settings.performance"), "\uE945", BuildPerformance),
            (Loc.T("settings.downloads"), "\uE896", BuildDownloads),
            (Loc.T("settings.language"), "\uE8C1", BuildLanguage),
            (Loc.T("settings.accessibility"), "\uE946", BuildAccessibility),
            (Loc.T("settings.system"), "\uE770", BuildSystem),
            (Loc.T("settings.reset"), "\uE7A7", BuildReset),
        };

        // The Tag carries the section's builder delegate, so the selection handler can build the
        // page without a separate lookup table.
        foreach (var (label, glyph, build) in sections)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new FontIcon
            {
                FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                Glyph = glyph,
                FontSize = 15,
                Opacity = 0.75,
            });
            row.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            _nav.Items.Add(new ListViewItem { Content = row, Tag = build });
        }

        _nav.SelectionMode = ListViewSelectionMode.Single;
        _nav.Width = 208;
        _nav.SelectionChanged += (_, _) =>
        {
            // SelectedItem becomes null when the selection is cleared; that case and any item
            // without a builder leave the current page showing.
            if (_nav.SelectedItem is not ListViewItem item
                || item.Tag is not Func<FrameworkElement> build)
            {
                return;
            }

            // Building a page twice would try to add the same field controls to a second panel. A
            // XAML element can have only one parent, so the cached page is reused instead.
            if (!_pages.TryGetValue(item, out var page))
            {
                page = build();
                _pages[item] = page;
            }

            _host.Content = page;
            // Start a page at its top so the first heading is always seen,
            // not wherever the previous page was scrolled to.
            _scroller.ChangeView(null, 0, null, disableAnimation: true);
        };

        _scroller.Content = _host;
        _scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroller.Padding = new Thickness(20, 0, 6, 0);

        // The rail takes its own width (208) and the scroller fills the rest of the shell.
        _shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_nav, 0);
        Grid.SetColumn(_scroller, 1);
        _shell.Children.Add(_nav);
        _shell.Children.Add(_scroller);

        Content = _shell;

        DialogKit.Dress(this, Loc.T("settings.title"));
        PrimaryButtonText = Loc.T("common.save");
        CloseButtonText = Loc.T("common.cancel");
        DefaultButton = ContentDialogButton.Primary;
        // Raises the dialog's width limit so the shell width set in Opened, up to 960, fits inside
        // it.
        Resources["ContentDialogMaxWidth"] = 1040d;

        // Only the primary button applies changes. Cancel or dismissal leaves App.Settings
        // untouched, because the controls hold copies of the values.
        PrimaryButtonClick += (_, _) => Apply();

        // Size once the dialog knows how large this window is, then open on
        // the first section.
        Opened += (_, _) =>
        {
            // Falls back to 1000×700 when no XamlRoot is available. For that size, cap =
            // clamp(460, 240, 620) = 460, shell width = clamp(860, 380, 960) = 860, MinHeight =
            // min(460, clamp(400, 220, 560)) = 400, and MaxHeight = 460 for both the scroller and
            // the rail.
            var size = XamlRoot?.Size ?? new Windows.Foundation.Size(1000, 700);
            var cap = Math.Clamp(size.Height - 240, 240, 620);
            _shell.Width = Math.Clamp(size.Width - 140, 380, 960);
            _scroller.MinHeight = Math.Min(cap, Math.Clamp(size.Height - 300, 220, 560));
            _scroller.MaxHeight = cap;
            _nav.MaxHeight = cap;

            // Setting the index fires SelectionChanged, which builds and shows the first page. If
            // this instance is shown again, the section that was already selected stays.
            if (_nav.SelectedIndex < 0)
            {
                _nav.SelectedIndex = 0;
            }
        };
    }

    /// <summary>
    /// Every control carries its own heading. On individually hosted
    /// children Narrator quietly drops the containing block's automation
    /// name, so a grouping header would leave the combo box announced with
    /// no label at all. A heading on the control itself is the reliable form.
    /// </summary>
    private void LoadControls(SettingsService s)
    {
        _homePage.Header = Loc.T("settings.startupPage");
        _homePage.Text = s.HomePage;

        _restore.Header = Loc.T("settings.restore");
        _restore.IsOn = s.RestoreSession;

        _searchEngine.Header = Loc.T("settings.searchEngine");
        _searchEngine.ItemsSource = SettingsService.SearchEngines;
        // ComboBox matches SelectedItem by value among the strings. If the stored name is not in
        // the list, nothing is selected and Apply falls back to "Google".
        _searchEngine.SelectedItem = s.SearchEngine;

        _theme.Header = Loc.T("settings.theme");
        _theme.ItemsSource = new[] { "System", "Light", "Dark" };
        _theme.SelectedItem = s.Theme;

        _zoom.Header = Loc.T("settings.zoomDefault");
        _zoom.ItemsSource = ZoomSteps.Select(z => z.Label).ToArray();
        // Saved values are free-form, so the list always shows its nearest
        // step rather than a blank box.
        _zoom.SelectedItem = NearestZoomLabel(s.DefaultZoom);

        _language.Header = Loc.T("settings.language");
        _language.ItemsSource = new[] { "English", "العربية" };
        // Any stored language other than "ar" shows English. Apply maps index 1 back to "ar" and
        // everything else to "en".
        _language.SelectedIndex = s.Language == "ar" ? 1 : 0;

        _provider.Header = Loc.T("settings.provider");
        _provider.ItemsSource = new[] { "Free", "Azure" };
        // If the stored provider is neither "Free" nor "Azure", the box stays empty and Apply
        // saves "Free".
        _provider.SelectedItem = s.TranslateProvider;

        _apiKey.Header = Loc.T("settings.apiKey");
        _apiKey.Password = s.TranslateApiKey;

        _region.Header = Loc.T("settings.region");
        _region.Text = s.TranslateRegion;

        _translateTarget.Header = Loc.T("settings.translateTarget");
        _translateTarget.ItemsSource = TranslateTargets.Select(t => t.Name).ToArray();
        // FirstOrDefault on an array of value tuples returns a default tuple whose Name is null
        // when no code matches. That is why the selection falls back to "English".
        var current = TranslateTargets.FirstOrDefault(t => t.Code == s.TranslateTargetLanguage);
        _translateTarget.SelectedItem = current.Name ?? "English";

        _httpsOnly.Header = Loc.T("settings.httpsOnly");
        _httpsOnly.IsOn = s.HttpsOnly;
        _blockTrackers.Header = Loc.T("settings.blockTrackers");
        _blockTrackers.IsOn = s.BlockTrackers;
        _pwAutosave.Header = Loc.T("settings.pwAutosave");
        _pwAutosave.IsOn = s.UseWebView2PasswordAutosave;

        _memorySaver.Header = Loc.T("settings.memorySaver");
        _memorySaver.IsOn = s.MemorySaverEnabled;
        _tabSleep.Header = Loc.T("settings.tabSleep");
        _tabSleep.Value = s.TabSleepMinutes;

        _rendering.Header = Loc.T("settings.rendering");
        _rendering.ItemsSource = SettingsService.RenderingModes;
        // Only a known mode is selected; an unknown stored value is shown as "Auto".
        _rendering.SelectedItem = SettingsService.RenderingModes.Contains(s.RenderingMode) ? s.RenderingMode : "Auto";

        _aggressive.Header = Loc.T("settings.aggressive");
        _aggressive.IsOn = s.AggressiveMemoryFlags;

        _engineArgs.Header = Loc.T("settings.engineArgs");
        _engineArgs.Text = s.EngineArguments;

        _downloadDir.Header = Loc.T("settings.downloadDir");
        _downloadDir.Text = s.DownloadDirectory;
        _askWhere.Header = Loc.T("settings.askWhere");
        _askWhere.IsOn = s.AskWhereToSave;
    }

    /// <summary>
    /// Linear scan for the step with the smallest distance to the value. The strict less-than keeps
    /// the earlier step on a tie. Example: 1.3 gives 0.05 to "125%" against 0.20 to "150%", so it
    /// returns "125%". Anything below 0.5 returns "50%".
    /// </summary>
    private static string NearestZoomLabel(double value)
    {
        var best = ZoomSteps[0];
        foreach (var step in ZoomSteps)
        {
            if (Math.Abs(step.Value - value) < Math.Abs(best.Value - value))
            {
                best = step;
            }
        }

        return best.Label;
    }

    private static StackPanel Page(params UIElement[] children)
    {
        // One page per section, so the scroll only covers that section.
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    // ------------------------------------------------------------ sections

    private FrameworkElement BuildStartup() => Page(
        _homePage,
        _restore,
        DialogKit.Caption(Loc.T("settings.restoreHelp")));

    private FrameworkElement BuildSearch() => Page(
        _searchEngine,
        DialogKit.Caption(Loc.T("settings.searchHelp")));

    /// <summary>
    /// The status is read when the page is first built. Because the page is cached, it keeps that
    /// text for the rest of this dialog's life, even if the default is changed in Windows settings
    /// meanwhile.
    /// </summary>
    private FrameworkElement BuildDefaultBrowser()
    {
        var status = new TextBlock
        {
            Text = IsDefaultBrowser() ? Loc.T("settings.defaultYes") : Loc.T("settings.defaultNo"),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        var button = new Button { Content = Loc.T("settings.defaultOpen") };
        button.Click += async (_, _) => await LaunchAsync("ms-settings:defaultapps");

        return Page(status, DialogKit.Caption(Loc.T("settings.defaultIntro")), button);
    }

    private FrameworkElement BuildAppearance() => Page(
        _theme,
        _zoom);

    /// <summary>
    /// The rule count is captured when the page is built and shown as plain text.
    /// </summary>
    private FrameworkElement BuildPrivacy()
    {
        var clear = new Button { Content = Loc.T("settings.clearData") };
        clear.Click += async (_, _) => await ClearBrowsingDataAsync();

        var master = new Button { Content = Loc.T("passwords.master") };
        master.Click += async (_, _) => await ChangeMasterAsync();

        return Page(
            _httpsOnly,
            _blockTrackers,
            DialogKit.Caption($"{App.Blocker.RuleCount} rules loaded"),
            _pwAutosave,
            master,
            clear);
    }

    private FrameworkElement BuildPerformance() => Page(
        _memorySaver,
        _tabSleep);

    private FrameworkElement BuildDownloads()
    {
        var browse = new Button { Content = Loc.T("settings.browse") };
        browse.Click += async (_, _) => await PickDownloadFolderAsync();
        return Page(_downloadDir, browse, _askWhere);
    }

    private FrameworkElement BuildLanguage() => Page(
        _language,
        DialogKit.SectionHeader(Loc.T("settings.translation")),
        _translateTarget,
        _provider,
        _apiKey,
        _region,
        DialogKit.Caption("Free uses a public endpoint with no setup and is rate limited. Azure uses your own Translator key."));

    private FrameworkElement BuildAccessibility()
    {
        var a11y = new Button { Content = Loc.T("settings.a11yOpen") };
        a11y.Click += async (_, _) => await LaunchAsync("ms-settings:easeofaccess");
        return Page(DialogKit.Caption(Loc.T("settings.a11yIntro")), a11y);
    }

    private FrameworkElement BuildSystem()
    {
        var proxy = new Button { Content = Loc.T("settings.proxyOpen") };
        proxy.Click += async (_, _) => await LaunchAsync("ms-settings:network-proxy");

        return Page(
            _rendering,
            DialogKit.Caption(Loc.T("settings.renderingHelp")),
            _aggressive,
            DialogKit.Caption(Loc.T("settings.aggressiveHelp")),
            _engineArgs,
            DialogKit.Caption(Loc.T("settings.engineArgsHelp")),
            proxy);
    }

    private FrameworkElement BuildReset()
    {
        // Kept separate from Save so it cannot be triggered by an accidental
        // Enter or by dismissing the dialog on another tab.
        var reset = new Button { Content = Loc.T("settings.resetButton") };
        reset.Click += async (_, _) => await ResetAsync();
        return Page(DialogKit.Caption(Loc.T("settings.resetIntro")), reset);
    }

    private void Apply()
    {
        var s = App.Settings;
        // Compared before s.Language is overwritten below; computing it afterwards would always
        // report no change.
        var languageChanged = (_language.SelectedIndex == 1 ? "ar" : "en") != s.Language;

        // A blank or whitespace-only home page falls back to a fixed address; otherwise the entry
        // is saved trimmed.
        s.HomePage = string.IsNullOrWhiteSpace(_homePage.Text) ? "https://www.google.com" : _homePage.Text.Trim();
        s.RestoreSession = _restore.IsOn;
        s.SearchEngine = _searchEngine.SelectedItem as string ?? "Google";
        s.Language = _language.SelectedIndex == 1 ? "ar" : "en";
        s.Theme = _theme.SelectedItem as string ?? "System";
        // When no label matches, FirstOrDefault yields a default tuple with Value 0. The next line
        // turns that into 1.0 (100%).
        var zoom = ZoomSteps.FirstOrDefault(z => z.Label == _zoom.SelectedItem as string).Value;
        s.DefaultZoom = zoom is > 0 ? zoom : 1.0;
        s.HttpsOnly = _httpsOnly.IsOn;
        s.BlockTrackers = _blockTrackers.IsOn;
        s.UseWebView2PasswordAutosave = _pwAutosave.IsOn;
        s.MemorySaverEnabled = _memorySaver.IsOn;
        // The cast truncates, so 12.7 minutes is saved as 12.
        s.TabSleepMinutes = double.IsNaN(_tabSleep.Value) ? 0 : (int)_tabSleep.Value;
        s.RenderingMode = _rendering.SelectedItem as string ?? "Auto";
        s.AggressiveMemoryFlags = _aggressive.IsOn;
        s.EngineArguments = _engineArgs.Text.Trim();
        s.DownloadDirectory = _downloadDir.Text.Trim();
        s.AskWhereToSave = _askWhere.IsOn;

        s.TranslateProvider = _provider.SelectedItem as string ?? "Free";
        s.TranslateApiKey = _apiKey.Password ?? "";
        s.TranslateRegion = _region.Text.Trim();
        // An unmatched name gives a default tuple with a null Code, which is saved as "en".
        s.TranslateTargetLanguage = TranslateTargets.FirstOrDefault(t => t.Name == _translateTarget.SelectedItem as string).Code ?? "en";

        // Settings are written and persisted before the language switch and window refresh, so
        // those steps see the new values in App.Settings.
        s.Save();

        // The language is only reapplied when it actually changed.
        if (languageChanged)
        {
            Loc.SetLanguage(s.Language);
        }

        // Every window rebuilds its own menus, accelerators and engine
        // arguments; otherwise only this window changed and the others kept
        // the settings they were opened with until restarted.
        foreach (var window in App.Windows)
        {
            window.RefreshChrome();
        }
    }

    /// <summary>
    /// True when this Windows install routes HTTPS links to Wamdah.
    /// </summary>
    private static bool IsDefaultBrowser()
    {
        // Reads the per-user HTTPS association's ProgId and compares its prefix without regard to
        // case. A missing key yields null and false. Any exception is logged and also treated as
        // not default.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            var progId = key?.GetValue("ProgId") as string;
            return progId is not null && progId.StartsWith("Wamdah", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Error("Reading default browser", ex);
            return false;
        }
    }

    /// <summary>
    /// Callers are async event handlers that nothing awaits, so failures are logged here rather
    /// than allowed to escape the handler.
    /// </summary>
    private static async Task LaunchAsync(string uri)
    {
        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(uri));
        }
        catch (Exception ex)
        {
            Log.Error("Launch " + uri, ex);
        }
    }

    private async Task PickDownloadFolderAsync()
    {
        try
        {
            // The "*" filter is added to the picker's file type filter before the picker is shown.
            var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
            picker.FileTypeFilter.Add("*");

            // Desktop WinUI pickers need an owner window handle; the first open window is used.
            // With no window, the picker is shown without one.
            if (App.Windows.FirstOrDefault() is { } window)
            {
                WinRT.Interop.InitializeWithWindow.Initialize(
                    picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            }

            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                // Only the text box changes here; the folder is persisted when Save runs Apply.
                _downloadDir.Text = folder.Path;
            }
        }
        catch (Exception ex)
        {
            Log.Error("PickDownloadFolder", ex);
        }
    }

    private async Task ResetAsync()
    {
        // XamlRoot is captured before Hide because WinUI allows only one open ContentDialog per
        // XamlRoot. This dialog must close before the confirmation can open, and it is not shown
        // again afterwards.
        var root = XamlRoot;
        Hide();
        var confirm = new ContentDialog
        {
            XamlRoot = root,
            FlowDirection = Loc.Flow,
            Title = Loc.T("settings.reset"),
            Content = Loc.T("settings.resetIntro"),
            PrimaryButtonText = Loc.T("settings.resetButton"),
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };

        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        App.Settings.ResetToDefaults();
        // The language is reapplied after the reset so windows refresh with the restored language.
        Loc.SetLanguage(App.Settings.Language);
        foreach (var window in App.Windows)
        {
            window.RefreshChrome();
        }

        var done = new ContentDialog
        {
            XamlRoot = root,
            FlowDirection = Loc.Flow,
            Title = Loc.T("settings.reset"),
            Content = Loc.T("settings.resetDone"),
            CloseButtonText = Loc.T("common.close"),
        };
        await done.ShowAsync();
    }

    private async Task ClearBrowsingDataAsync()
    {
        // Same pattern as ResetAsync: keep the root, hide this dialog, then show the confirmation
        // on that root.
        var root = XamlRoot;
        Hide();
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            FlowDirection = Loc.Flow,
            Title = Loc.T("settings.clearData"),
            Content = Loc.T("history.confirmClear"),
            PrimaryButtonText = Loc.T("common.delete"),
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Every table Wamdah keeps a record in. Leaving one out is how
        // "clear browsing data" silently stops being true.
        App.History.DeleteRange(null);
        App.Downloads.ClearAll();
        // Engine data is cleared through the first window's active tab. A failure there is logged,
        // after history and downloads have already been cleared.
        try
        {
            if (App.Windows.FirstOrDefault()?.ActiveTab is { } current)
            {
                await current.ClearEngineDataAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error("ClearBrowsingData", ex);
        }
    }

    private async Task ChangeMasterAsync()
    {
        // This dialog is hidden first for the same one-dialog-per-root reason as in ResetAsync.
        var root = XamlRoot;
        Hide();

        // Continues when the vault is already initialized, or when EnsureUnlockedAsync returns
        // true for this root; otherwise the change is abandoned.
        if (!App.Vault.IsInitialized && !await MasterPasswordDialog.EnsureUnlockedAsync(root))
        {
            return;
        }

        var panel = new StackPanel { Spacing = 10, Width = 320 };
        var current = new PasswordBox { Header = Loc.T("passwords.master") };
        var next = new PasswordBox { Header = Loc.T("passwords.confirm") };
        panel.Children.Add(current);
        panel.Children.Add(next);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            FlowDirection = Loc.Flow,
            Title = Loc.T("passwords.master"),
            Content = panel,
            PrimaryButtonText = Loc.T("common.save"),
            CloseButtonText = Loc.T("common.cancel"),
        };

        // A new password shorter than 8 characters ends the flow without a change and without any
        // message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || next.Password.Length < 8)
        {
            return;
        }

        // The first box is passed as the existing password and the second as the new one.
        App.Vault.ChangeMasterPassword(current.Password, next.Password);
    }

    // ------------------------------------------------------------- tables

    // Percentage steps matching the browser's own zoom. Showing "1.1" is
    // accurate but means nothing when choosing.
    private static readonly (string Label, double Value)[] ZoomSteps =
    {
        ("50%", 0.50), ("67%", 0.67), ("75%", 0.75), ("80%", 0.80), ("90%", 0.90),
        ("100%", 1.00), ("110%", 1.10), ("125%", 1.25), ("150%", 1.50), ("175%", 1.75),
        ("200%", 2.00), ("250%", 2.50), ("300%", 3.00),
    };

    /// <summary>
    /// Code is what gets stored and Name is what the list shows. Both directions use linear
    /// lookups, so codes and names must each be unique for the round trip to hold.
    /// </summary>
    private static readonly (string Code, string Name)[] TranslateTargets =
    {
        ("en", "English"), ("ar", "العربية"), ("fr", "Français"), ("es", "Español"),
        ("de", "Deutsch"), ("tr", "Türkçe"), ("ur", "اردو"), ("fa", "فارسی"),
        ("hi", "हिन्दी"), ("zh-CN", "中文"), ("ru", "Русский"),
    };
}
