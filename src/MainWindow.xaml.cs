/*
 * Hosts one browser window in which each tab strip item holds a BrowserTab, and every tab is
 * initialised against a single WebView2 environment that the constructor starts building at once.
 * For incognito windows that environment comes from WebViewFactory.CreateIncognitoAsync along with
 * a folder, which is recorded and handed back to WebViewFactory.WipeIncognitoFolder when the
 * window closes. A one-minute timer puts background tabs to sleep after the configured idle time,
 * and selecting a tab marks it active and wakes it. Keyboard shortcuts on the root grid route to
 * the active tab, to new windows or to dialogs. Closing the last tab closes the window, which
 * stops the timer and shuts every tab down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Wamdah.Controls;
using Wamdah.Services;
using Wamdah.Views;
using Windows.System;

namespace Wamdah;

/// <summary>
/// A browser window: a <see cref="TabView"/> with a WebView2 per tab.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly bool _incognito;
    /// <summary>
    /// Started once in the constructor and awaited by every OpenTabCoreAsync, so tabs opened early
    /// simply wait; if it faults, each later await rethrows and OpenTab shows the failure message.
    /// </summary>
    private readonly Task<CoreWebView2Environment> _envTask;
    private readonly DispatcherTimer _memoryTimer = new();
    /// <summary>
    /// Set only after the incognito environment finishes building, so it stays empty for normal
    /// windows or if the window closes first, and OnClosed then skips the wipe.
    /// </summary>
    private string _incognitoFolder = "";

    public bool IsIncognito => _incognito;

    public MainWindow(bool incognito)
    {
        InitializeComponent();
        _incognito = incognito;

        Title = incognito ? $"{Loc.T("app.name")} — {Loc.T("incognito.title")}" : Loc.T("app.name");
        RootGrid.FlowDirection = Loc.Flow;
        ApplyTheme();
        SetWindowIcon();

        if (incognito)
        {
            IncognitoBar.Title = Loc.T("incognito.title");
            IncognitoBar.Message = Loc.T("incognito.banner");
            IncognitoBar.IsOpen = true;
        }

        AddAccelerators();

        // Build the WebView2 environment once per window (the incognito one needs its folder up front).
        _envTask = CreateEnvironmentAsync();

        // Idle tabs sleep on the first tick after they pass the limit: with a 5-minute limit and a
        // tab left at 0:10, it becomes eligible at 5:10 and sleeps at the 6:00 tick.
        _memoryTimer.Interval = TimeSpan.FromSeconds(60);
        _memoryTimer.Tick += MemorySaverTick;
        _memoryTimer.Start();

        // OnClosed also runs when CloseTab removes the last tab and calls Close.
        Closed += OnClosed;
    }

    private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        if (!_incognito)
            return await WebViewFactory.GetNormalAsync();

        // The folder is stored here, after the await, which is why it can still be empty at close
        // time.
        var (env, folder) = await WebViewFactory.CreateIncognitoAsync();
        _incognitoFolder = folder;
        return env;
    }

    private void SetWindowIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "wamdah.ico");
            if (File.Exists(path))
                AppWindow.SetIcon(path);
        }
        catch (Exception ex) { Log.Error("SetIcon", ex); }
    }

    private void ApplyTheme()
    {
        if (RootGrid is null) return;
        // Any value other than "Light" or "Dark", including null, falls back to
        // ElementTheme.Default.
        RootGrid.RequestedTheme = App.Settings.Theme switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    // ---------- tabs ----------

    public IEnumerable<BrowserTab> AllTabs =>
        Tabs.TabItems.OfType<TabViewItem>().Select(t => t.Content).OfType<BrowserTab>();

    /// <summary>
    /// Null when nothing is selected or the selected item holds something other than a BrowserTab.
    /// </summary>
    public BrowserTab? ActiveTab => (Tabs.SelectedItem as TabViewItem)?.Content as BrowserTab;

    /// <summary>
    /// Used from events and shortcuts, so it must never throw out of async void; every failure is
    /// logged and shown in the window instead.
    /// </summary>
    public async void OpenTab(string url, bool foreground = true)
    {
        try
        {
            await OpenTabCoreAsync(url, foreground);
        }
        catch (Exception ex)
        {
            Log.Error("OpenTab failed", ex);
            ShowStartupFailure(ex);
        }
    }

    private async Task OpenTabCoreAsync(string url, bool foreground)
    {
        Log.Info("OpenTab: awaiting WebView2 environment");
        var env = await _envTask;
        Log.Info("OpenTab: environment ready");

        var tab = new BrowserTab();
        var item = new TabViewItem
        {
            Header = Loc.T("tab.new"),
            Content = tab,
            IconSource = new SymbolIconSource
            {
                Symbol = _incognito ? Symbol.BlockContact : Symbol.Globe
            }
        };

        // The lambdas capture this tab's own item, so title changes and close requests affect only
        // the item they came from.
        tab.TitleChanged += (_, title) => item.Header = Trim(title);
        // Tabs asking for a new tab go back through OpenTab, so they share the environment and the
        // error handling.
        tab.NewTabRequested += (_, req) => OpenTab(req.Url, req.Foreground);
        tab.CloseRequested += (_, _) => CloseTab(item);

        // The item is added and optionally selected before initialisation, so it shows the
        // "tab.new" header until the first TitleChanged; if InitializeAsync throws, the item stays
        // in the strip.
        Tabs.TabItems.Add(item);
        if (foreground)
            Tabs.SelectedItem = item;

        await tab.InitializeAsync(env, _incognito, this, url);
        Log.Info("OpenTab: tab initialised");
    }

    private void ShowStartupFailure(Exception ex)
    {
        // If the first tab never came up, put a visible message in the window instead of a
        // blank page, and rely on the crash log for detail.
        try
        {
            // Added on top of the existing grid content; the empty catch keeps a failure here from
            // escaping OpenTab.
            RootGrid.Children.Add(new TextBlock
            {
                Text = "Wamdah could not start the browser engine.\n\n" + ex.Message +
                       "\n\nSee " + AppPaths.LogFile,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        catch { }
    }

    private static string Trim(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return Loc.T("tab.new");
        // Titles over 40 characters are cut: a 55-character title becomes its first 40 characters
        // plus "…", while exactly 40 is kept whole.
        return title.Length > 40 ? title[..40] + "…" : title;
    }

    private void CloseTab(TabViewItem item)
    {
        // The tab is shut down before its item leaves the strip, while it can still be reached
        // through Content.
        if (item.Content is BrowserTab tab)
            tab.Shutdown();
        Tabs.TabItems.Remove(item);

        if (Tabs.TabItems.Count == 0)
            Close();
    }

    private void Tabs_AddTabButtonClick(TabView sender, object args)
    {
        OpenTab(App.Settings.HomePage, true);
    }

    private void Tabs_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        CloseTab(args.Tab);
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var active = ActiveTab;
        // Every tab is told whether it is the selected one, so a tab that lost selection is marked
        // inactive too.
        foreach (var tab in AllTabs)
            tab.SetActive(tab == active);
        active?.Wake();
    }

    // ---------- memory saver ----------

    private void MemorySaverTick(object? sender, object e)
    {
        // A limit of zero or less disables sleeping even when the memory saver is switched on.
        if (!App.Settings.MemorySaverEnabled || App.Settings.TabSleepMinutes <= 0) return;

        var idleLimit = TimeSpan.FromMinutes(App.Settings.TabSleepMinutes);
        var active = ActiveTab;
        foreach (var tab in AllTabs)
        {
            // The selected tab and tabs already asleep are skipped; LastActiveUtc is compared with
            // UTC time, so it must be kept in UTC.
            if (tab != active && !tab.IsAsleep && DateTime.UtcNow - tab.LastActiveUtc >= idleLimit)
                tab.Sleep();
        }
    }

    // ---------- keyboard shortcuts ----------

    private void AddAccelerators()
    {
        AddAccelerator(VirtualKey.T, VirtualKeyModifiers.Control, () => OpenTab(App.Settings.HomePage, true));
        AddAccelerator(VirtualKey.W, VirtualKeyModifiers.Control, () =>
        {
            if (Tabs.SelectedItem is TabViewItem item)
                CloseTab(item);
        });
        AddAccelerator(VirtualKey.N, VirtualKeyModifiers.Control, () => App.NewWindow(false, null));
        // Modifiers must match exactly, so Ctrl+Shift+N opens an incognito window without also
        // firing the Ctrl+N shortcut.
        AddAccelerator(VirtualKey.N, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => App.NewWindow(true, null));
        AddAccelerator(VirtualKey.L, VirtualKeyModifiers.Control, () => ActiveTab?.FocusAddressBar());
        AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control, async () =>
        {
            var tab = ActiveTab;
            if (tab is not null)
                await tab.OpenFileAsync();
        });
        AddAccelerator(VirtualKey.F, VirtualKeyModifiers.Control, () => ActiveTab?.OpenFind());
        AddAccelerator(VirtualKey.F3, VirtualKeyModifiers.None, () => ActiveTab?.OpenFind());
        AddAccelerator(VirtualKey.P, VirtualKeyModifiers.Control, () => ActiveTab?.Print());
        AddAccelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => ActiveTab?.ReloadPage());
        AddAccelerator(VirtualKey.Number0, VirtualKeyModifiers.Control, () => ActiveTab?.ZoomReset());
        AddAccelerator(VirtualKey.Add, VirtualKeyModifiers.Control, () => ActiveTab?.ZoomIn());
        AddAccelerator(VirtualKey.Subtract, VirtualKeyModifiers.Control, () => ActiveTab?.ZoomOut());
        AddAccelerator(VirtualKey.H, VirtualKeyModifiers.Control, async () =>
        {
            // The dialogs need a XamlRoot to show, so the shortcut does nothing before the window
            // has content.
            if (Content?.XamlRoot is null) return;
            await new HistoryDialog(this) { XamlRoot = Content.XamlRoot }.ShowAsync();
        });
        AddAccelerator(VirtualKey.J, VirtualKeyModifiers.Control, async () =>
        {
            if (Content?.XamlRoot is null) return;
            await new DownloadsDialog { XamlRoot = Content.XamlRoot }.ShowAsync();
        });
        AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, async () =>
        {
            if (Content?.XamlRoot is null) return;
            await new BookmarksDialog(this) { XamlRoot = Content.XamlRoot }.ShowAsync();
        });
    }

    private void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            // Marked handled before the action runs, so the key press is consumed even when the
            // action fails.
            args.Handled = true;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error("Accelerator", ex);
            }
        };
        // Every shortcut is registered on RootGrid, next to the tab strip and any startup failure
        // message.
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    // An async shortcut returns at its first await, so its failures are caught and logged here,
    // where the rest of it is awaited, rather than by the try/catch above.
    private void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, Func<Task> action) =>
        AddAccelerator(key, modifiers, (Action)(async () =>
        {
            try { await action(); }
            catch (Exception ex) { Log.Error("Accelerator", ex); }
        }));

    // ---------- lifetime ----------

    private void OnClosed(object sender, WindowEventArgs args)
    {
        _memoryTimer.Stop();
        // Works on a copied list so the loop does not read the tab collection while tabs are
        // shutting down.
        foreach (var tab in AllTabs.ToList())
            tab.Shutdown();

        if (_incognito && !string.IsNullOrEmpty(_incognitoFolder))
            WebViewFactory.WipeIncognitoFolder(_incognitoFolder);
    }

    public void RefreshChrome()
    {
        // Repeats the constructor's title, flow direction and theme steps so language or theme
        // changes can be applied to a window that is already open.
        Title = _incognito ? $"{Loc.T("app.name")} — {Loc.T("incognito.title")}" : Loc.T("app.name");
        RootGrid.FlowDirection = Loc.Flow;
        ApplyTheme();
    }
}
