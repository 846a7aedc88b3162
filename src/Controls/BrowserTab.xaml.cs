/*
 * Hosts one WebView2 page together with its toolbar, find bar, notice bar and menu actions, and
 * relays page events to the owning window through TitleChanged, NewTabRequested and
 * CloseRequested. InitializeAsync must run first: it creates the engine, injects a script that
 * exposes window.__wamdah on every document, wires the engine events and only then sets _ready,
 * which gates nearly every later call. C# drives find, zoom, autofill and translation by calling
 * __wamdah functions through ExecuteScriptAsync, and the script reports back with JSON messages
 * handled in OnWebMessageReceived. The host captured at navigation start in _pageHost is shared by
 * tracker blocking, the shield toggle and per-site zoom.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Wamdah.Models;
using Wamdah.Services;
using Wamdah.Views;
using WinRT.Interop;

namespace Wamdah.Controls;

/// <summary>
/// One WebView2 page and all its browser chrome: address bar with search
/// suggestions, back/forward/reload, bookmark star, shield, zoom and overflow
/// menu. The chrome lives here rather than inside MainWindow so each tab is
/// self-contained.
/// </summary>
public sealed partial class BrowserTab : UserControl
{
    /// <summary>
    /// File types offered by OpenFileAsync as picker filters; the picker also gets "*", so this
    /// list only sets which types are listed, not which files can be opened.
    /// </summary>
    public static readonly string[] OpenableExtensions =
    {
        ".html", ".htm", ".xhtml", ".shtml", ".mhtml", ".mht", ".pdf", ".svg",
        ".xml", ".txt", ".json", ".md", ".log", ".png", ".jpg", ".jpeg", ".gif",
        ".webp", ".bmp", ".ico", ".avif"
    };

    /// <summary>
    /// Kept after InitializeAsync because blocked responses and custom context-menu items must be
    /// created from the environment; null until then.
    /// </summary>
    private CoreWebView2Environment? _env;
    /// <summary>
    /// Null until the engine is created; code that runs only while _ready is true dereferences it
    /// with the null-forgiving operator.
    /// </summary>
    private CoreWebView2? _core;
    /// <summary>
    /// May be null; it supplies the picker's window handle, the ActiveTab check in
    /// ReportDocumentAsync and the history and bookmark dialogs.
    /// </summary>
    private MainWindow? _owner;
    private bool _incognito;
    /// <summary>
    /// Set only at the end of a successful InitializeAsync, so calls made before that, or after the
    /// engine failed to start, return without touching _core.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True only after TrySuspendAsync reported success; Wake clears it again.
    /// </summary>
    public bool IsAsleep { get; private set; }

    public event EventHandler<string>? TitleChanged;
    public event EventHandler<NewTabRequest>? NewTabRequested;   // target=_blank / window.open
    public event EventHandler? CloseRequested;               // window.close()

    /// <summary>
    /// Foreground is true for page popups and the menu's new tab, and false for the second and
    /// later files of a drop.
    /// </summary>
    public sealed record NewTabRequest(string Url, bool Foreground);

    public string CurrentUrl { get; private set; } = "";
    public string CurrentTitle { get; private set; } = "";
    /// <summary>
    /// Refreshed by Navigate, Wake and SetActive(true); a tab created but never used keeps its
    /// construction time.
    /// </summary>
    public DateTime LastActiveUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Current page zoom factor, always kept between 0.25 and 5.0 by SetZoom.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// Host of the most recent navigation start; it is the page host passed to the blocker, the
    /// site the shield toggles and the key for saved zoom levels.
    /// </summary>
    private string _pageHost = "";

    // Pending credential to offer for saving, captured by the page's script.
    private string _pendingUser = "", _pendingPass = "", _pendingOrigin = "";

    /// <summary>
    /// Held in a field so Shutdown can remove the same delegate instance; a new lambda there would
    /// not match and the subscription would stay.
    /// </summary>
    private readonly EventHandler _languageHandler;

    public BrowserTab()
    {
        InitializeComponent();
        // Applied once before subscribing, so the chrome has localized text even if the language
        // never changes.
        ApplyLanguage();
        // DispatcherQueue.TryEnqueue posts ApplyLanguage onto this control's UI thread, so the
        // handler works whichever thread raises LanguageChanged.
        _languageHandler = (_, _) => DispatcherQueue.TryEnqueue(ApplyLanguage);
        Loc.LanguageChanged += _languageHandler;
    }

    /// <summary>
    /// Must complete before any other method can act on the page; the start URL is only navigated
    /// to after every handler and the injected script are in place.
    /// </summary>
    public async Task InitializeAsync(CoreWebView2Environment env, bool incognito, MainWindow? owner, string startUrl)
    {
        _env = env;
        _incognito = incognito;
        _owner = owner;

        try
        {
            // Every tab is created from the environment it is given, so tabs built from the same
            // environment share its browser process and profile.
            await Web.EnsureCoreWebView2Async(env);
            _core = Web.CoreWebView2;
            // A missing CoreWebView2 is turned into an exception so it takes the same error path
            // as a failed start.
            if (_core is null) throw new InvalidOperationException("CoreWebView2 was not created.");
        }
        catch (Exception ex)
        {
            Log.Error("EnsureCoreWebView2Async", ex);
            // On failure _ready stays false, so the tab remains an inert surface that shows this
            // error and ignores later navigation.
            ShowNotice("Wamdah could not start the browser engine. Install the WebView2 Runtime and try again.", InfoBarSeverity.Error);
            return;
        }

        // Local non-null copy used for the rest of setup.
        var core = _core!;

        var s = core.Settings;
        s.AreDefaultContextMenusEnabled = true;   // custom menu added in OnContextMenuRequested
        s.AreDevToolsEnabled = true;
        s.IsStatusBarEnabled = true;              // shows link targets on hover
        s.IsZoomControlEnabled = false;           // we do our own zoom so it can be persisted
        s.AreBrowserAcceleratorKeysEnabled = false; // keep Ctrl+R, Ctrl+F, F12 ... in our hands than the runtime's
        // Incognito tabs never autofill forms, and WebView2's own password saving is on only when
        // the setting allows it and the tab is not incognito.
        s.IsGeneralAutofillEnabled = !incognito;
        s.IsPasswordAutosaveEnabled = !incognito && App.Settings.UseWebView2PasswordAutosave;

        // Registered before the first Navigate, so every document including the start page gets
        // window.__wamdah; the guard at its top keeps a second run in the same document from
        // replacing it. Find collects visible text nodes, stops once more than 5000 matches exist,
        // and wraps the active index, e.g. go(-1) with 3 matches selects the third. Translation
        // collects at most 1200 text nodes of two or more non-space characters. Login watching
        // starts only when a visible password field exists at DOM ready, and capture skips
        // repeating an identical origin, user and password.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function () {
  if (window.__wamdah) return;

  const post = (msg) => {
    try { window.chrome.webview.postMessage(JSON.stringify(msg)); } catch (e) { }
  };

  // ------------------------------------------------------------- find in page
  const find = {
    ranges: [],
    index: -1,
    styled: false,
    ensureStyle() {
      if (this.styled) return;
      const s = document.createElement('style');
      s.textContent =
        '::highlight(wamdah-find){background:#ffd54f;color:#000}' +
        '::highlight(wamdah-find-active){background:#ff7a18;color:#fff}';
      (document.head || document.documentElement).appendChild(s);
      this.styled = true;
    },
    textNodes() {
      const out = [];
      const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT, {
        acceptNode(n) {
          if (!n.nodeValue || !n.nodeValue.trim()) return NodeFilter.FILTER_REJECT;
          const p = n.parentElement;
          if (!p) return NodeFilter.FILTER_REJECT;
          const tag = p.tagName;
          if (tag === 'SCRIPT' || tag === 'STYLE' || tag === 'NOSCRIPT' || tag === 'TEXTAREA') return NodeFilter.FILTER_REJECT;
          const st = window.getComputedStyle(p);
          // An element inside a display:none ancestor keeps its own display but has no boxes.
          if (st && (st.display === 'none' || st.visibility === 'hidden') || !p.getClientRects().length) return NodeFilter.FILTER_REJECT;
          return NodeFilter.FILTER_ACCEPT;
        }
      });
      let n;
      while ((n = walker.nextNode())) out.push(n);
      return out;
    },
    clear() {
      this.ranges = [];
      this.index = -1;
      if (window.CSS && CSS.highlights) {
        CSS.highlights.delete('wamdah-find');
        CSS.highlights.delete('wamdah-find-active');
      }
      post({ t: 'find', index: 0, total: 0 });
    },
    search(query, matchCase) {
      this.clear();
      if (!query) return;
      if (!window.CSS || !CSS.highlights || !window.Highlight) { post({ t: 'find', index: 0, total: -1 }); return; }
      this.ensureStyle();

      // Characters whose lowercase form is longer (such as the dotted capital I) stay as they
      // are, so offsets in the folded text are offsets in the node.
      const fold = (t) => matchCase ? t : t.replace(/./gsu, c => { const l = c.toLowerCase(); return l.length === c.length ? l : c; });
      const needle = fold(query);
      for (const node of this.textNodes()) {
        const hay = fold(node.nodeValue);
        let from = 0, at;
        while ((at = hay.indexOf(needle, from)) !== -1) {
          const r = document.createRange();
          r.setStart(node, at);
          r.setEnd(node, at + needle.length);
          this.ranges.push(r);
          from = at + needle.length;
          if (this.ranges.length > 5000) break;
        }
        if (this.ranges.length > 5000) break;
      }

      if (!this.ranges.length) { post({ t: 'find', index: 0, total: 0 }); return; }
      CSS.highlights.set('wamdah-find', new Highlight(...this.ranges));
      this.go(0);
    },
    go(i) {
      if (!this.ranges.length) return;
      this.index = ((i % this.ranges.length) + this.ranges.length) % this.ranges.length;
      const active = this.ranges[this.index];
      CSS.highlights.set('wamdah-find-active', new Highlight(active));
      try {
        const rect = active.getBoundingClientRect();
        if (rect.top < 60 || rect.bottom > innerHeight - 60)
          scrollTo({ top: scrollY + rect.top - innerHeight / 3, behavior: 'smooth' });
      } catch (e) { }
      post({ t: 'find', index: this.index + 1, total: this.ranges.length });
    },
    next() { this.go(this.index + 1); },
    prev() { this.go(this.index - 1); }
  };

  // ---------------------------------------------------------------- page zoom
  function setZoom(factor) {
    const root = document.documentElement;
    if (!root) return;
    if (factor === 1) root.style.removeProperty('zoom');
    else root.style.setProperty('zoom', String(factor));
  }

  // ------------------------------------------------------------ login autofill
  function originOf() { return location.origin || (location.protocol + '//' + location.host); }

  function passwordFields() {
    return Array.from(document.querySelectorAll('input[type=password]'))
      .filter(el => el.offsetParent !== null || el.getClientRects().length);
  }

  function userFieldFor(pw) {
    const form = pw.form || document;
    const candidates = Array.from(form.querySelectorAll('input'))
      .filter(el => ['text', 'email', 'tel', ''].includes((el.type || '').toLowerCase()));
    if (!candidates.length) return null;
    const before = candidates.filter(el => el.compareDocumentPosition(pw) & Node.DOCUMENT_POSITION_FOLLOWING);
    return before.length ? before[before.length - 1] : candidates[0];
  }

  function fillLogin(user, pass) {
    const pws = passwordFields();
    if (!pws.length) return false;
    const pw = pws[0];
    const uf = userFieldFor(pw);
    const set = (el, v) => {
      if (!el) return;
      const proto = Object.getPrototypeOf(el);
      const desc = Object.getOwnPropertyDescriptor(proto, 'value');
      if (desc && desc.set) desc.set.call(el, v); else el.value = v;
      el.dispatchEvent(new Event('input', { bubbles: true }));
      el.dispatchEvent(new Event('change', { bubbles: true }));
    };
    set(uf, user);
    set(pw, pass);
    return true;
  }

  let lastCapture = '';
  function capture() {
    const pws = passwordFields();
    if (!pws.length) return;
    const pw = pws[0];
    if (!pw.value) return;
    const uf = userFieldFor(pw);
    const payload = { t: 'pw.capture', origin: originOf(), user: uf ? uf.value : '', pass: pw.value };
    const sig = payload.origin + '|' + payload.user + '|' + payload.pass;
    if (sig === lastCapture) return;
    lastCapture = sig;
    post(payload);
  }

  function watchLogin() {
    if (!passwordFields().length) return;
    post({ t: 'pw.query', origin: originOf() });
    document.addEventListener('submit', capture, true);
    document.addEventListener('click', (e) => {
      const el = e.target;
      if (!el || !el.closest) return;
      if (el.closest('button, input[type=submit], [role=button]')) setTimeout(capture, 0);
    }, true);
    document.addEventListener('keydown', (e) => { if (e.key === 'Enter') setTimeout(capture, 0); }, true);
  }

  // ------------------------------------------------------------- translation
  const tr = { nodes: [], originals: [], applied: false };

  function collectText() {
    tr.nodes = [];
    tr.originals = [];
    const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT, {
      acceptNode(n) {
        const v = n.nodeValue;
        if (!v || v.trim().length < 2) return NodeFilter.FILTER_REJECT;
        const p = n.parentElement;
        if (!p) return NodeFilter.FILTER_REJECT;
        const tag = p.tagName;
        if (['SCRIPT', 'STYLE', 'NOSCRIPT', 'CODE', 'PRE', 'TEXTAREA'].includes(tag)) return NodeFilter.FILTER_REJECT;
        if (p.isContentEditable) return NodeFilter.FILTER_REJECT;
        return NodeFilter.FILTER_ACCEPT;
      }
    });
    let n;
    while ((n = walker.nextNode())) {
      tr.nodes.push(n);
      tr.originals.push(n.nodeValue);
      if (tr.nodes.length >= 1200) break;
    }
    return tr.originals;
  }

  function applyTranslation(list) {
    if (!Array.isArray(list)) return;
    for (let i = 0; i < list.length && i < tr.nodes.length; i++) {
      if (typeof list[i] === 'string' && list[i]) tr.nodes[i].nodeValue = list[i];
    }
    tr.applied = true;
  }

  function restoreOriginal() {
    for (let i = 0; i < tr.nodes.length; i++) tr.nodes[i].nodeValue = tr.originals[i];
    tr.applied = false;
    // The page's own direction comes back with its text; null means it had no dir attribute.
    if (tr.dir === undefined) return;
    if (tr.dir === null) document.documentElement.removeAttribute('dir');
    else document.documentElement.setAttribute('dir', tr.dir);
    tr.dir = undefined;
  }

  function setPageDirection(rtl) {
    const root = document.documentElement;
    // The first call keeps the page's own direction for restoreOriginal.
    if (root && tr.dir === undefined) tr.dir = root.getAttribute('dir');
    if (root) root.setAttribute('dir', rtl ? 'rtl' : 'ltr');
  }

  function getSelectionText() {
    const s = window.getSelection();
    return s ? String(s) : '';
  }

  window.__wamdah = {
    find: (q, mc) => find.search(q, !!mc),
    findNext: () => find.next(),
    findPrev: () => find.prev(),
    findClear: () => find.clear(),
    setZoom,
    fillLogin,
    collectText,
    applyTranslation,
    restoreOriginal,
    setPageDirection,
    getSelectionText,
    isTranslated: () => tr.applied
  };

  if (document.readyState === 'loading')
    document.addEventListener('DOMContentLoaded', watchLogin, { once: true });
  else
    watchLogin();
})();");

        // Navigation start and end drive the loading bar, the reload/stop icon, history, bookmark
        // star and zoom.
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        // SourceChanged also fires for in-page URL changes, so the address bar follows them
        // without a full navigation.
        core.SourceChanged += (_, _) => UpdateAddress();
        core.DocumentTitleChanged += OnTitleChanged;
        core.HistoryChanged += (_, _) => UpdateNavButtons();
        core.NewWindowRequested += OnNewWindowRequested;
        // A page's window.close() does not close anything here; the owner decides what to do with
        // CloseRequested.
        core.WindowCloseRequested += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        core.WebMessageReceived += OnWebMessageReceived;
        core.PermissionRequested += OnPermissionRequested;
        core.ProcessFailed += OnProcessFailed;

        core.ContextMenuRequested += OnContextMenuRequested;
        // The filter is added only if blocking was on when the tab was created;
        // OnWebResourceRequested checks the setting again, so turning blocking off later stops
        // blocking in this tab too.
        if (App.Settings.BlockTrackers)
        {
            // "*" with context All routes every request of every kind through
            // OnWebResourceRequested.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
        }
        // Downloads are attached per tab with the incognito flag, on this tab's dispatcher.
        App.Downloads.Attach(core, DispatcherQueue, incognito);

        // Set before the first Navigate, which ignores calls while _ready is false.
        _ready = true;
        Log.Info($"Tab ready, navigating to {startUrl}");
        Navigate(startUrl);
    }

    // ----------------------------------------------------------------- chrome

    private void ApplyLanguage()
    {
        // Setting the root's direction mirrors the whole toolbar for right-to-left languages.
        Root.FlowDirection = Loc.Flow;

        // Back/Forward arrows swap in right-to-left layouts.
        BackIcon.Glyph = Loc.IsRtl ? "\uE72A" : "\uE72B";
        ForwardIcon.Glyph = Loc.IsRtl ? "\uE72B" : "\uE72A";

        // Every visible string is read again on each language change, so texts added to the chrome
        // must also be set here to follow the language.
        AddressBox.PlaceholderText = Loc.T("address.placeholder");
        FindBox.PlaceholderText = Loc.T("find.placeholder");
        FindMatchCase.Content = Loc.T("find.matchCase");
        SleepText.Text = Loc.T("tab.sleeping");

        MenuNewTab.Text = Loc.T("menu.newTab");
        MenuNewWindow.Text = Loc.T("menu.newWindow");
        MenuIncognito.Text = Loc.T("menu.incognito");
        MenuOpenFile.Text = Loc.T("menu.openFile");
        MenuHistory.Text = Loc.T("menu.history");
        MenuDownloads.Text = Loc.T("menu.downloads");
        MenuBookmarks.Text = Loc.T("menu.bookmarks");
        MenuPasswords.Text = Loc.T("menu.passwords");
        MenuFind.Text = Loc.T("menu.find");
        MenuTranslate.Text = Loc.T("menu.translate");
        MenuPrint.Text = Loc.T("menu.print");
        MenuSettings.Text = Loc.T("menu.settings");

        // Tooltips are plain strings, so they too must be reset on each language change.
        ToolTipService.SetToolTip(BackButton, Loc.T("nav.back"));
        ToolTipService.SetToolTip(ForwardButton, Loc.T("nav.forward"));
        ToolTipService.SetToolTip(ReloadButton, Loc.T("nav.reload"));
        ToolTipService.SetToolTip(HomeButton, Loc.T("nav.home"));
        ToolTipService.SetToolTip(TranslateButton, Loc.T("menu.translate"));
        ToolTipService.SetToolTip(BookmarkButton, Loc.T("bookmark.add"));
    }

    /// <summary>
    /// Entry point for typed, opened, dropped and home URLs; blank input and calls before the
    /// engine is ready are logged and dropped.
    /// </summary>
    public void Navigate(string input)
    {
        if (!_ready || string.IsNullOrWhiteSpace(input))
        {
            Log.Info($"Navigate ignored (ready={_ready}): {input}");
            return;
        }
        // Turns free text into a URL or a search URL before it reaches the engine.
        var url = NormalizeUrl(input);
        Log.Info($"Navigate: {input} -> {url}");
        // A failing engine call is logged, not rethrown, so the caller keeps running;
        // LastActiveUtc is updated either way.
        try { _core!.Navigate(url); } catch (Exception ex) { Log.Error("Navigate failed", ex); }
        LastActiveUtc = DateTime.UtcNow;
    }

    public static string NormalizeUrl(string input)
    {
        // Removes surrounding whitespace and then double quotes at either end, e.g. "\"C:\a
        // b.txt\"" becomes C:\a b.txt.
        var text = input.Trim().Trim('"');
        // Input that already starts with one of these schemes, in any letter case, is passed
        // through untouched.
        if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("edge://", StringComparison.OrdinalIgnoreCase))
            return text;

        // Tested before the dot rule, so a path such as C:\x\a.html is not mistaken for a host
        // name.
        if (TryLocalFileUri(text, out var file))
            return file;

        // A space always means a search; otherwise text needs a dot or a leading "localhost" and
        // must also parse as an absolute https URL.
        if (!text.Contains(' ') && (text.Contains('.') || text.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)) &&
            Uri.TryCreate("https://" + text, UriKind.Absolute, out _))
            return "https://" + text;

        // The search URL format comes from the settings.
        return App.Settings.BuildSearchUrl(text);
    }

    public static bool TryLocalFileUri(string text, out string uri)
    {
        uri = "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Needs a letter, a colon and a slash or backslash, so "C:\x" and "C:/x" pass while the
        // drive-relative "C:x" does not.
        bool drive = text.Length >= 3 && char.IsLetter(text[0]) && text[1] == ':' && (text[2] == '\\' || text[2] == '/');
        // A leading double backslash marks a network share path such as \\server\share\file.txt.
        bool unc = text.StartsWith(@"\\", StringComparison.Ordinal);
        if (!drive && !unc) return false;

        try
        {
            // GetFullPath normalizes the path and can throw for characters a path cannot contain;
            // the catch then reports failure.
            uri = new Uri(Path.GetFullPath(text)).AbsoluteUri;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Local path rejected: " + text, ex);
            return false;
        }
    }

    /// <summary>
    /// Runs for every top-level navigation, before the page is requested; it can cancel and replace
    /// the navigation.
    /// </summary>
    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        Log.Info($"NavigationStarting: {e.Uri}");
        // The loading bar's visibility also tells Reload_Click whether the button should stop or
        // reload.
        LoadingBar.Visibility = Visibility.Visible;
        ReloadIcon.Glyph = "\uE711"; // Cancel while loading

        // A URI that is not absolute leaves _pageHost at the previous host and is never upgraded.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            // Updated here rather than on completion, so requests made while the new page loads
            // are judged against its host.
            _pageHost = target.Host;

            // Upgrades only plain http that is not loopback and not a redirect; redirects are let
            // through unchanged.
            if (App.Settings.HttpsOnly &&
                target.Scheme == Uri.UriSchemeHttp &&
                !target.IsLoopback &&
                !e.IsRedirected)
            {
                Log.Info("HTTPS upgrade: " + e.Uri);
                // The original navigation is cancelled and a new one to the https address is
                // queued.
                e.Cancel = true;

                var https = new UriBuilder(target)
                {
                    Scheme = Uri.UriSchemeHttps,
                    Port = target.IsDefaultPort ? -1 : target.Port
                };

                // Queued on the dispatcher instead of being started inside the handler that is
                // cancelling the current navigation.
                DispatcherQueue.TryEnqueue(() => sender.Navigate(https.Uri.ToString()));
                return;
            }
        }
    }
    /// <summary>
    /// Runs on success and failure alike; history and the document report only follow a successful
    /// load.
    /// </summary>
    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        Log.Info($"NavigationCompleted: success={e.IsSuccess} status={e.WebErrorStatus} url={sender.Source}");
        LoadingBar.Visibility = Visibility.Collapsed;
        ReloadIcon.Glyph = "\uE72C"; // Reload

        // UpdateAddress also sets CurrentUrl, and the line after it sets it again from the same
        // Source.
        UpdateNavButtons();
        UpdateAddress();
        CurrentUrl = sender.Source;
        // Pages without a title are shown under their URL.
        CurrentTitle = string.IsNullOrWhiteSpace(sender.DocumentTitle) ? CurrentUrl : sender.DocumentTitle;
        TitleChanged?.Invoke(this, CurrentTitle);

        // Incognito tabs never write history.
        if (!_incognito && e.IsSuccess) App.History.AddVisit(CurrentUrl, CurrentTitle);
        // The star must follow the new URL, since bookmarks are looked up by exact URL.
        RefreshBookmarkIcon();

        // Each site may have its own zoom preference.
        ApplySavedZoom();

        // Fire-and-forget; the method catches its own exceptions, so nothing escapes the event
        // handler.
        if (e.IsSuccess) _ = ReportDocumentAsync();
    }

    /// <summary>
    /// Diagnostic only: logs the page title, body size and viewport, and flags a selected tab whose
    /// cell has no size; it changes no state.
    /// </summary>
    private async Task ReportDocumentAsync()
    {
        try
        {
            // One round trip for all three values rather than three.
            var raw = await _core!.ExecuteScriptAsync(
                "JSON.stringify({t:document.title,b:(document.body?document.body.innerHTML.length:-1),v:innerWidth+'x'+innerHeight})");
            Log.Info($"Document: {raw}");

            // Cheap to verify and turns "blank screen" into a checkable fact:
            // the cell the WebView2 is parked in must have an actual size.
            bool selected = _owner?.ActiveTab == this;
            Log.Info($"Viewport: cell={PageCell.ActualWidth:0}x{PageCell.ActualHeight:0} " +
                     $"selected={selected} scale={XamlRoot?.RasterizationScale}");
            // Only the selected tab is checked, and only a zero or negative width or height is
            // logged as an error.
            if (selected && (PageCell.ActualHeight <= 0 || PageCell.ActualWidth <= 0))
            {
                Log.Error($"Page cell has no size ({PageCell.ActualWidth}x{PageCell.ActualHeight}) - " +
                          "the page cannot become visible. Check that the TabView still stretches.", null);
            }
        }
        catch (Exception ex) { Log.Error("ReportDocument", ex); }
    }

    /// <summary>
    /// Same title fallback as navigation completion, and history updates the title of the entry
    /// keyed by the current Source.
    /// </summary>
    private void OnTitleChanged(CoreWebView2 sender, object args)
    {
        CurrentTitle = string.IsNullOrWhiteSpace(sender.DocumentTitle) ? sender.Source : sender.DocumentTitle;
        TitleChanged?.Invoke(this, CurrentTitle);
        if (!_incognito) App.History.UpdateTitle(sender.Source, CurrentTitle);
    }

    private void UpdateNavButtons()
    {
        // HistoryChanged can only reach this after setup, but the guard also covers calls from
        // NavigationCompleted.
        if (!_ready) return;
        BackButton.IsEnabled = _core!.CanGoBack;
        ForwardButton.IsEnabled = _core.CanGoForward;
    }

    private void UpdateAddress()
    {
        if (!_ready) return;
        var source = _core!.Source;
        CurrentUrl = source;
        // While the user is typing with keyboard focus, page changes do not overwrite the text;
        // programmatic focus does not protect it.
        if (AddressBox.FocusState != FocusState.Keyboard)
            AddressBox.Text = source;
        // Opacity rather than visibility hides the lock, so it keeps its space and the address bar
        // does not shift between http and https pages.
        SecureIcon.Opacity = source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 0.7 : 0;
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Open in a new tab so links with target=_blank do not vanish.
        e.Handled = true;
        NewTabRequested?.Invoke(this, new NewTabRequest(e.Uri, Foreground: true));
    }

    /// <summary>
    /// A page can die while sitting in a hidden cell after a sleep/resume - the
    /// exact "blank, needs two restarts" report. Offer a reload instead of leaving
    /// a permanently empty surface.
    /// </summary>
    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Every failure kind is logged, but only an exited render process shows the notice with a
        // reload button.
        Log.Error($"Renderer failed: {e.ProcessFailedKind}", null);
        if (e.ProcessFailedKind ==
            CoreWebView2ProcessFailedKind.RenderProcessExited)
        {
            ShowNotice("This page stopped responding and was reloaded.",
                       InfoBarSeverity.Warning,
                       Loc.T("nav.reload"), () => _core!.Reload());
        }
    }

    /// <summary>
    /// Leaving e.Response unset lets a request go through normally; that happens when blocking is
    /// off, the URI is not absolute or the blocker says no.
    /// </summary>
    private void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!App.Settings.BlockTrackers || _env == null) return;

        try
        {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var target)) return;
            // The blocker receives both the requested URI and the host of the page making the
            // request.
            if (!App.Blocker.ShouldBlock(target, _pageHost)) return;

            Log.Info("Blocked: " + target.Host);

            const int HttpForbidden = 403;

            // A 403 answers the request locally, so the blocked host is never contacted. A request
            // that renders as a page (a document or frame) gets the blocked page as its body;
            // any other request gets an empty body.
            var page = e.ResourceContext == CoreWebView2WebResourceContext.Document
                ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(PageScripts.BlockedPageHtml)).AsRandomAccessStream()
                : null;
            // Non-document requests get a null stream and no headers; documents get the HTML page
            // with a UTF-8 content type.
            e.Response = _env.CreateWebResourceResponse(page, HttpForbidden, "Blocked",
                page is null ? "" : "Content-Type: text/html; charset=utf-8");
        }
        catch (Exception ex)
        {
            // A failure here is logged and the request proceeds unblocked.
            Log.Error("WebResourceRequested", ex);
        }
    }

    /// <summary>
    /// Toggles the blocker's exception for the current host; before the first navigation there is
    /// no host and nothing happens.
    /// </summary>
    private void Shield_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_pageHost)) return;

        // Re-blocking offers no reload, while allowing does, since an already loaded page keeps
        // whatever was blocked until it loads again.
        if (App.Blocker.IsSiteAllowed(_pageHost))
        {
            App.Blocker.ReblockSite(_pageHost);
            ShowNotice(Loc.T("settings.blockTrackers") + ": " + _pageHost, InfoBarSeverity.Success);
        }
        else
        {
            App.Blocker.AllowSite(_pageHost);
            ShowNotice(_pageHost + " — " + Loc.T("perm.allow"), InfoBarSeverity.Informational,
                       Loc.T("nav.reload"), () => _core!.Reload());
        }
    }

    /// <summary>
    /// The deferral holds the request open while the dialog awaits the user, and finally always
    /// completes it, even on an exception.
    /// </summary>
    private async void OnPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            var origin = new Uri(e.Uri).GetLeftPart(UriPartial.Authority);
            var kind = e.PermissionKind.ToString();
            var key = origin + "|" + kind;
            e.Handled = true;

            if (App.Settings.SitePermissions.TryGetValue(key, out var stored))
            {
                // Any stored value other than "allow" denies.
                e.State = stored == "allow" ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                return;
            }

            // Kinds without a localized name appear under their enum name.
            var what = e.PermissionKind switch
            {
                CoreWebView2PermissionKind.Microphone => Loc.T("perm.mic"),
                CoreWebView2PermissionKind.Camera => Loc.T("perm.camera"),
                CoreWebView2PermissionKind.Geolocation => Loc.T("perm.location"),
                CoreWebView2PermissionKind.Notifications => Loc.T("perm.notifications"),
                _ => kind
            };

            // Block is the default button, so pressing Enter denies.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                FlowDirection = Loc.Flow,
                Title = Loc.T("settings.permissions"),
                Content = string.Format(Loc.T("perm.request"), origin, what),
                PrimaryButtonText = Loc.T("perm.allow"),
                SecondaryButtonText = Loc.T("perm.block"),
                CloseButtonText = Loc.T("perm.ask"),
                DefaultButton = ContentDialogButton.Secondary
            };

            var result = await dialog.ShowAsync();
            // Allow and block are saved into the settings and answer all later requests of that
            // kind from the origin without asking.
            if (result == ContentDialogResult.Primary)
            {
                e.State = CoreWebView2PermissionState.Allow;
                App.Settings.SitePermissions[key] = "allow";
                App.Settings.Save();
            }
            else if (result == ContentDialogResult.Secondary)
            {
                e.State = CoreWebView2PermissionState.Deny;
                App.Settings.SitePermissions[key] = "deny";
                App.Settings.Save();
            }
            else
            {
                // The close button denies only this request and stores nothing, so the site is
                // asked again next time.
                e.State = CoreWebView2PermissionState.Deny; // not now
            }
        }
        catch (Exception ex)
        {
            Log.Error("PermissionRequested", ex);
            // A failure, for example an unparsable request URI, always ends in a denial.
            e.State = CoreWebView2PermissionState.Deny;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Messages come from the injected script as JSON strings tagged by "t"; unknown tags and
    /// malformed JSON are ignored, the latter through the catch.
    /// </summary>
    private async void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            // A null or empty message is ignored.
            if (string.IsNullOrEmpty(json)) return;

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("t", out var t)) return;

            switch (t.GetString())
            {
                case "find":
                    {
                        var index = doc.RootElement.GetProperty("index").GetInt32();
                        var total = doc.RootElement.GetProperty("total").GetInt32();
                        // A total of 0 or the script's -1 for a missing highlight API both show
                        // "0/0"; otherwise the localized pattern receives the 1-based index and
                        // the total, e.g. 2 and 7.
                        FindStatus.Text = total <= 0 ? "0/0" : string.Format(Loc.T("find.results"), index, total);
                        break;
                    }
                case "pw.query":
                    {
                        var origin = doc.RootElement.GetProperty("origin").GetString() ?? "";
                        // The origin claimed in the message must match the frame that actually
                        // sent it before any saved login is filled in.
                        if (!IsSenderOrigin(origin, e.Source)) break;
                        await AutofillAsync(origin);
                        break;
                    }
                case "pw.capture":
                    {
                        var origin = doc.RootElement.GetProperty("origin").GetString() ?? "";
                        // The same check applies to captured credentials, so a message can only
                        // offer to save for its own origin.
                        if (!IsSenderOrigin(origin, e.Source)) break;
                        OfferToSavePassword(
                            origin,
                            doc.RootElement.GetProperty("user").GetString() ?? "",
                            doc.RootElement.GetProperty("pass").GetString() ?? "");
                        break;
                    }
            }
        }
        catch (Exception ex) { Log.Error("WebMessageReceived", ex); }
    }

    private static bool IsSenderOrigin(string origin, string source)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var claimed)) return false;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var sender)) return false;
        return Uri.Compare(claimed, sender, UriComponents.SchemeAndServer,
                           UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Fills nothing in incognito tabs, while the vault is locked, or for an empty origin.
    /// </summary>
    private async Task AutofillAsync(string origin)
    {
        if (_incognito) return;
        if (!App.Vault.IsUnlocked) return;   // never prompt for the master password on load
        if (string.IsNullOrEmpty(origin)) return;

        // Only autofill when there is exactly one saved login for the site.
        var matches = App.Vault.ForOrigin(origin);
        // Zero saved logins or more than one both leave the form untouched.
        if (matches.Count != 1) return;

        var password = App.Vault.Reveal(matches[0]);
        // A null reveal fills nothing.
        if (password is null) return;

        // Serializing each value makes it a quoted JSON string literal, which is valid JavaScript,
        // so quotes or backslashes in a name or password cannot end the literal.
        var js = $"window.__wamdah && window.__wamdah.fillLogin({JsonSerializer.Serialize(matches[0].Username)},{JsonSerializer.Serialize(password)})";
        await _core!.ExecuteScriptAsync(js);
    }

    private void OfferToSavePassword(string origin, string user, string pass)
    {
        // Nothing is offered in incognito tabs, for an empty origin or for an empty password.
        if (_incognito || string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(pass)) return;
        // A duplicate can only be detected while the vault is unlocked; when it is locked the
        // offer is shown even if the login exists.
        if (App.Vault.IsUnlocked && App.Vault.HasEntry(origin, user)) return;

        // Only one pending credential is kept; a newer capture overwrites it and the notice with
        // it.
        _pendingOrigin = origin;
        _pendingUser = user;
        _pendingPass = pass;

        ShowNotice(Loc.T("passwords.savePrompt") + " " + origin, InfoBarSeverity.Informational,
                   Loc.T("common.save"), SavePendingPassword,
                   Loc.T("passwords.skip"), () => _pendingPass = "");
    }

    /// <summary>
    /// Called from the notice's Save button; if the vault is locked the master password dialog is
    /// shown, and a cancelled unlock leaves the pending values in place.
    /// </summary>
    private async void SavePendingPassword()
    {
        if (string.IsNullOrEmpty(_pendingPass)) return;

        if (!App.Vault.IsUnlocked && !await MasterPasswordDialog.EnsureUnlockedAsync(XamlRoot))
            return;

        // After saving, the password is cleared so a second click cannot save it again.
        App.Vault.Save(_pendingOrigin, _pendingUser, _pendingPass);
        _pendingPass = "";
        ShowNotice(Loc.T("common.save"), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Opens find-in-page from outside the tab (Ctrl+F).
    /// </summary>
    public void OpenFind()
    {
        // Reopening keeps the previous query and selects it, so typing replaces it.
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus(FocusState.Programmatic);
        FindBox.SelectAll();
    }

    /// <summary>
    /// Each keystroke reruns the whole search; the script clears the old highlights first.
    /// </summary>
    private async void Find_TextChanged(object sender, TextChangedEventArgs e) => await RunFindAsync();
    private async void Find_OptionChanged(object sender, RoutedEventArgs e) => await RunFindAsync();

    private async Task RunFindAsync()
    {
        if (!_ready) return;
        // JSON serialization makes the query a safe JavaScript string literal; a null text becomes
        // an empty query, which only clears the highlights.
        var needle = JsonSerializer.Serialize(FindBox.Text ?? "");
        // Passed as the literal true or false.
        var matchCase = FindMatchCase.IsChecked == true ? "true" : "false";
        await _core!.ExecuteScriptAsync($"window.__wamdah && window.__wamdah.find({needle},{matchCase})");
    }

    /// <summary>
    /// Moving past the last or first match wraps around inside the script.
    /// </summary>
    private async void FindNext_Click(object sender, RoutedEventArgs e)
    {
        if (_ready) await _core!.ExecuteScriptAsync("window.__wamdah && window.__wamdah.findNext()");
    }

    private async void FindPrev_Click(object sender, RoutedEventArgs e)
    {
        if (_ready) await _core!.ExecuteScriptAsync("window.__wamdah && window.__wamdah.findPrev()");
    }

    private async void FindClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing hides the bar, empties the counter and removes the highlights from the page.
        FindBar.Visibility = Visibility.Collapsed;
        FindStatus.Text = "";
        if (_ready) await _core!.ExecuteScriptAsync("window.__wamdah && window.__wamdah.findClear()");
    }

    private void Find_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter moves to the next match and Escape closes the bar; the key event is passed on as
        // the RoutedEventArgs these handlers take.
        if (e.Key == VirtualKey.Enter) FindNext_Click(sender, e);
        else if (e.Key == VirtualKey.Escape) FindClose_Click(sender, e);
    }

    // ------------------------------------------------------------------- zoom

    public void ZoomIn() => SetZoom(_zoom + 0.1);
    /// <summary>
    /// Steps of 0.1 from the current level; SetZoom clamps the result, so repeated clicks stop at
    /// 0.25 and 5.0.
    /// </summary>
    public void ZoomOut() => SetZoom(_zoom - 0.1);
    public void ZoomReset() => SetZoom(1.0);

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomIn();
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomOut();
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => ZoomReset();

    /// <summary>
    /// Rounding to two places removes floating-point drift, e.g. 1.0 + 0.1 + 0.1 gives
    /// 1.2000000000000002, stored as 1.2 and shown as 120%. The label is updated even before the
    /// engine is ready.
    /// </summary>
    private async void SetZoom(double factor, bool remember = true)
    {
        _zoom = Math.Clamp(Math.Round(factor, 2), 0.25, 5.0);
        ZoomText.Text = $"{_zoom * 100:0}%";
        ZoomResetButton.Content = ZoomText.Text;

        if (!_ready) return;

        // Zoom is applied as the CSS zoom property by the script, not as the engine's own zoom
        // factor; the invariant culture keeps a decimal point, so 1.1 is written as 1.1 and not
        // 1,1.
        await _core!.ExecuteScriptAsync("window.__wamdah && window.__wamdah.setZoom(" + _zoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

        // A level applied on navigation is not stored, so the host keeps following the default.
        if (remember && !string.IsNullOrEmpty(_pageHost))
        {
            // 1.0 means "use the global default again" and is not stored.
            if (Math.Abs(_zoom - 1.0) < 0.001)
                App.Settings.ZoomLevels.Remove(_pageHost);
            else
                App.Settings.ZoomLevels[_pageHost] = _zoom;
            // Any change made by the user is saved at once.
            App.Settings.Save();
        }
    }

    /// <summary>
    /// Called after every completed navigation with remember off, so applying a level never writes
    /// it back as a site preference.
    /// </summary>
    private void ApplySavedZoom()
    {
        // A host without a saved level falls back to the default zoom from the settings.
        double factor = App.Settings.ZoomLevels.TryGetValue(_pageHost, out var z) ? z : App.Settings.DefaultZoom;
        SetZoom(factor, remember: false);
    }

    // ------------------------------------------------------------- print

    public async void Print()
    {
        // window.print() opens the page's own print dialog; failures are logged.
        if (!_ready) return;
        try { await _core!.ExecuteScriptAsync("window.print()"); }
        catch (Exception ex) { Log.Error("Print", ex); }
    }

    /// <summary>
    /// Opens the translate dialog with the current selection, or with empty text when there is none
    /// or the script call fails.
    /// </summary>
    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;

        string selected = "";
        try
        {
            var raw = await _core!.ExecuteScriptAsync("window.__wamdah ? window.__wamdah.getSelectionText() : ''");
            // A string result comes back JSON-quoted, so deserializing as string removes the
            // quotes and escapes.
            selected = JsonSerializer.Deserialize<string>(raw) ?? "";
        }
        catch { }

        // The dialog receives this tab as well as the selected text.
        var dlg = new TranslateDialog(this, selected) { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    /// <summary>
    /// Returns false when not ready, when nothing can be collected or when no text was found, and
    /// true once a translation has been applied.
    /// </summary>
    public async Task<bool> TranslatePageAsync(string target, string source)
    {
        if (!_ready) return false;

        // The script returns the array as a JSON string, which ExecuteScriptAsync encodes again,
        // so two decoding steps follow: first to the inner JSON text, then to the array.
        var raw = await _core!.ExecuteScriptAsync("JSON.stringify(window.__wamdah ? window.__wamdah.collectText() : [])");
        var json = JsonSerializer.Deserialize<string>(raw);
        if (string.IsNullOrEmpty(json)) return false;

        var segments = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        if (segments.Length == 0) return false;

        // The translated list is matched to the collected nodes by position.
        var translated = await App.Translator.TranslateBatchAsync(segments, target, source);

        // The script replaces only non-empty strings and ignores entries past the node count, so
        // shorter or partial results leave the remaining text as it was.
        await _core!.ExecuteScriptAsync("window.__wamdah.applyTranslation(" + JsonSerializer.Serialize(translated) + ")");

        // Arabic, Persian, Urdu and Hebrew targets switch the page to right to left; any other
        // target sets left to right.
        bool rtl = target is "ar" or "fa" or "ur" or "he";
        // The first direction change saves the page's own dir attribute so restoreOriginal can put
        // it back.
        await _core!.ExecuteScriptAsync("window.__wamdah.setPageDirection(" + (rtl ? "true" : "false") + ")");

        return true;
    }

    /// <summary>
    /// Restore the original text in place.
    /// </summary>
    public async Task RestorePageAsync()
    {
        // Puts back the originals saved by the last collection and the page's direction.
        if (_ready) await _core!.ExecuteScriptAsync("window.__wamdah && window.__wamdah.restoreOriginal()");
    }

    // --------------------------------------------------- custom context menu

    private void OnContextMenuRequested(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // Adds a "translate selection" entry on top of the default menu
        // whenever text is selected.
        try
        {
            // The selection is captured now and used when the item is chosen later.
            var selected = e.ContextMenuTarget.SelectionText;
            if (string.IsNullOrWhiteSpace(selected)) return;

            // Created with no icon, as a plain command item.
            var item = _env!.CreateContextMenuItem(Loc.T("translate.selection"), null,
                CoreWebView2ContextMenuItemKind.Command);
            item.CustomItemSelected += (_, _) =>
            {
                // The dialog is opened through the dispatcher so it starts on this control's UI
                // thread.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    var dlg = new TranslateDialog(this, selected) { XamlRoot = XamlRoot };
                    await dlg.ShowAsync();
                });
            };

            // Inserting at index 0 puts the translate entry above the default items.
            e.MenuItems.Insert(0, item);
        }
        catch (Exception ex) { Log.Error("ContextMenuRequested", ex); }
    }

    // ----------------------------------------------------------- bookmarking

    private async void Bookmark_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: an already saved URL is removed at once, and otherwise a dialog asks
        // for a name and a list.
        if (string.IsNullOrEmpty(CurrentUrl)) return;

        if (App.Bookmarks.Exists(CurrentUrl))
        {
            App.Bookmarks.RemoveByUrl(CurrentUrl);
            RefreshBookmarkIcon();
            ShowNotice(Loc.T("bookmark.remove"), InfoBarSeverity.Informational);
            return;
        }

        // The first list is preselected in the combo box.
        var lists = App.Bookmarks.Lists();
        var combo = new ComboBox
        {
            ItemsSource = lists,
            SelectedIndex = 0,
            IsEditable = false,
            MinWidth = 220
        };
        var name = new TextBox { Text = CurrentTitle, Header = Loc.T("common.name") };
        var newList = new TextBox { PlaceholderText = Loc.T("bookmark.newList"), Header = Loc.T("bookmark.list") };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name);
        panel.Children.Add(combo);
        panel.Children.Add(newList);

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            FlowDirection = Loc.Flow,
            Title = Loc.T("bookmark.add"),
            Content = panel,
            PrimaryButtonText = Loc.T("common.save"),
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Anything other than Save leaves the bookmarks unchanged.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        // A name typed in the new-list box takes precedence over the combo box choice and is
        // trimmed.
        var folder = string.IsNullOrWhiteSpace(newList.Text) ? (string)combo.SelectedItem : newList.Text.Trim();
        App.Bookmarks.Add(CurrentUrl, name.Text, folder);
        RefreshBookmarkIcon();
        ShowNotice(Loc.T("bookmark.added"), InfoBarSeverity.Success);
    }

    public void RefreshBookmarkIcon()
    {
        // An empty CurrentUrl always shows the empty star.
        bool saved = !string.IsNullOrEmpty(CurrentUrl) && App.Bookmarks.Exists(CurrentUrl);
        BookmarkIcon.Glyph = saved ? "\uE735" : "\uE734"; // filled star / star
    }

    // -------------------------------------------------------------- sleep

    public async void Sleep()
    {
        // Does nothing before setup or when already asleep.
        if (!_ready || IsAsleep) return;
        try
        {
            // The state only changes when the engine reports that it suspended; a false result
            // leaves the page visible and IsAsleep false.
            if (await _core!.TrySuspendAsync())
            {
                IsAsleep = true;
                SleepOverlay.Visibility = Visibility.Visible;
                // The page is hidden behind the sleep overlay while suspended.
                Web.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex) { Log.Error("Suspend", ex); }
    }

    public void Wake()
    {
        // The activity time is updated even when the tab was awake, so calling Wake also marks the
        // tab as recently used.
        LastActiveUtc = DateTime.UtcNow;
        if (!_ready || !IsAsleep) return;
        try
        {
            // Flags and visibility are switched back only after Resume returns; if it throws, the
            // tab stays marked asleep.
            _core!.Resume();
            IsAsleep = false;
            SleepOverlay.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Log.Error("Resume", ex); }
    }

    public void SetActive(bool active)
    {
        // Becoming inactive records nothing; only activation updates the time.
        if (active) LastActiveUtc = DateTime.UtcNow;
    }

    public void Shutdown()
    {
        // Unsubscribes first so a language change cannot reach a closed tab; errors from closing
        // the page are ignored.
        Loc.LanguageChanged -= _languageHandler;
        try { Web.Close(); } catch { }
    }

    public async Task ClearEngineDataAsync()
    {
        if (!_ready) return;
        // Clears the data of the engine profile, which every tab using the same environment
        // profile shares, not only this tab's.
        try { await _core!.Profile.ClearBrowsingDataAsync(); }
        catch (Exception ex) { Log.Error("ClearBrowsingData", ex); }
    }

    // ----------------------------------------------------------- navigation

    private void Address_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selects the inner text box of the AutoSuggestBox, which raises the event, so that
        // typing replaces the current URL.
        if (e.OriginalSource is TextBox tb)
            tb.SelectAll();
    }

    private void Address_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only the user's typing produces suggestions; text set by UpdateAddress or by picking a
        // suggestion does not.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        // Incognito tabs never show history suggestions.
        if (_incognito) { sender.ItemsSource = null; return; }

        var text = sender.Text?.Trim() ?? "";
        // Fewer than two characters clear the list.
        if (text.Length < 2) { sender.ItemsSource = null; return; }

        var items = new List<string>();
        // At most six history URLs, followed by one search entry built from the localized word and
        // the typed text, e.g. "Search: ne" after typing "ne" in English.
        foreach (var h in App.History.Suggest(text, 6))
            items.Add(h.Url);

        items.Add(Loc.T("common.search") + ": " + text);
        sender.ItemsSource = items;
    }

    private void Address_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // ChosenSuggestion is null when Enter is pressed without picking an entry, and the typed
        // QueryText is used then.
        var chosen = args.ChosenSuggestion as string;
        // Choosing the search entry navigates with the raw typed text after its prefix, which
        // NormalizeUrl may still treat as an address.
        var prefix = Loc.T("common.search") + ": ";
        // For the entry "Search: hello world" the query becomes "hello world".
        var query = chosen is not null && chosen.StartsWith(prefix)
            ? chosen[prefix.Length..]
            : chosen ?? args.QueryText;

        Navigate(query);
        // The suggestion list is closed once the navigation is started.
        sender.ItemsSource = null;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Checks CanGoBack again rather than trusting the button's enabled state.
        if (_ready && _core!.CanGoBack) _core.GoBack();
    }

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        if (_ready && _core!.CanGoForward) _core.GoForward();
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // While the loading bar shows, the button stops the load, matching the cancel icon set
        // when navigation starts.
        if (LoadingBar.Visibility == Visibility.Visible) _core!.Stop();
        else _core!.Reload();
    }

    /// <summary>
    /// The home page comes from the settings at the time of the click.
    /// </summary>
    private void Home_Click(object sender, RoutedEventArgs e) => Navigate(App.Settings.HomePage);

    public void FocusAddressBar()
    {
        // Address_GotFocus selects the text.
        AddressBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Ignored before the engine is ready.
    /// </summary>
    public void ReloadPage() { if (_ready) _core!.Reload(); }

    // ----------------------------------------------------------- overflow menu

    private void MenuNewTab_Click(object sender, RoutedEventArgs e) =>
        NewTabRequested?.Invoke(this, new NewTabRequest(App.Settings.HomePage, true));

    /// <summary>
    /// Both new windows are created by the app, not by this tab.
    /// </summary>
    private void MenuNewWindow_Click(object sender, RoutedEventArgs e) => App.NewWindow();
    private void MenuIncognito_Click(object sender, RoutedEventArgs e) => App.NewWindow(incognito: true);

    private async void MenuHistory_Click(object sender, RoutedEventArgs e)
    {
        // Content dialogs need the XamlRoot of the window they appear in; the history and bookmark
        // dialogs also receive the owner window.
        var dlg = new HistoryDialog(_owner) { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private async void MenuDownloads_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DownloadsDialog { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private async void MenuBookmarks_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new BookmarksDialog(_owner) { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private async void MenuPasswords_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PasswordsDialog { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    private async void MenuOpenFile_Click(object sender, RoutedEventArgs e) => await OpenFileAsync();

    /// <summary>
    /// Lets the user pick a file from disk and shows it in this tab,
    /// the same way a browser's "Open File" works.
    /// </summary>
    public async Task OpenFileAsync()
    {
        try
        {
            // Starts in the documents library with a localized commit button.
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                CommitButtonText = Loc.T("common.open")
            };

            foreach (var ext in OpenableExtensions) picker.FileTypeFilter.Add(ext);
            // "*" lets any file be chosen in addition to the listed types.
            picker.FileTypeFilter.Add("*");

            // A desktop WinUI picker must be tied to a window handle before it is shown; without
            // an owner this step is skipped.
            if (_owner is not null)
            {
                var hwnd = WindowNative.GetWindowHandle(_owner);
                InitializeWithWindow.Initialize(picker, hwnd);
            }

            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null and nothing happens.
            if (file is null) return;

            Log.Info("Open file: " + file.Path);
            // The path goes through Navigate, where TryLocalFileUri turns it into a file URI.
            Navigate(file.Path);
        }
        catch (Exception ex)
        {
            Log.Error("OpenFile", ex);
            // Errors show their message in the notice bar as well as in the log.
            ShowNotice(ex.Message, InfoBarSeverity.Error);
        }
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying storage items are accepted, as a copy; for anything else the
        // operation stays unset.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = Loc.T("common.open");
        e.DragUIOverride.IsGlyphVisible = true;
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            // Folders are skipped; only files are opened.
            var paths = items.OfType<StorageFile>().Select(f => f.Path).ToList();
            if (paths.Count == 0) return;

            // The first file replaces this tab, the rest open beside it.
            Navigate(paths[0]);
            // Each further file opens in its own background tab.
            foreach (var extra in paths.Skip(1))
                NewTabRequested?.Invoke(this, new NewTabRequest(extra, Foreground: false));
        }
        catch (Exception ex) { Log.Error("Drop", ex); }
    }

    private void MenuFind_Click(object sender, RoutedEventArgs e) => OpenFind();
    /// <summary>
    /// Same print path as the public method.
    /// </summary>
    private void MenuPrint_Click(object sender, RoutedEventArgs e) => Print();

    private async void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        // The settings dialog is shown on this tab's XamlRoot.
        var dlg = new SettingsDialog { XamlRoot = XamlRoot };
        await dlg.ShowAsync();
    }

    // ----------------------------------------------------------- InfoBar

    private Action? _noticePrimaryAction;
    /// <summary>
    /// Only one notice exists at a time, so a new ShowNotice replaces both actions and an earlier
    /// notice's buttons stop doing anything.
    /// </summary>
    private Action? _noticeSecondaryAction;

    /// <summary>
    /// A button is shown only when its text is given; an action without text is stored but cannot
    /// be clicked.
    /// </summary>
    private void ShowNotice(string message, InfoBarSeverity severity,
                            string? primaryText = null, Action? primary = null,
                            string? secondaryText = null, Action? secondary = null)
    {
        Notice.Message = message;
        Notice.Severity = severity;

        NoticePrimary.Visibility = primaryText is null ? Visibility.Collapsed : Visibility.Visible;
        NoticeSecondary.Visibility = secondaryText is null ? Visibility.Collapsed : Visibility.Visible;
        NoticePrimary.Content = primaryText ?? "";
        NoticeSecondary.Content = secondaryText ?? "";
        _noticePrimaryAction = primary;
        _noticeSecondaryAction = secondary;

        // Opening the bar replaces whatever notice was showing.
        Notice.IsOpen = true;
    }

    private void NoticePrimary_Click(object sender, RoutedEventArgs e)
    {
        // The bar is closed before the action runs, so an action that shows a new notice, such as
        // the confirmation after saving a password, is not closed again afterwards.
        Notice.IsOpen = false;
        _noticePrimaryAction?.Invoke();
    }

    private void NoticeSecondary_Click(object sender, RoutedEventArgs e)
    {
        // Same order as the primary button, for the same reason.
        Notice.IsOpen = false;
        _noticeSecondaryAction?.Invoke();
    }
}
