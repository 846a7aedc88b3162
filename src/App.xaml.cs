/*
 * Starts the browser and holds its shared state. The constructor routes unhandled exceptions to
 * the log instead of letting them end the process. OnLaunched then builds the services in
 * dependency order and opens the first window, with command-line targets as its tabs. The static
 * service properties and the window list are shared by every window. NewWindow registers each
 * window so that closing the last one runs Shutdown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Wamdah.Services;
using Windows.Foundation;
using Windows.Foundation.Collections;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace Wamdah
{
    public partial class App : Application
    {
        /// <summary>
        /// Every open window (normal or incognito). Closing the last one saves the
        /// settings and closes the database.
        /// </summary>
        public static List<MainWindow> Windows { get; } = new();

        /// <summary>
        /// These stay null until OnLaunched assigns them, so nothing may read them before launch.
        /// </summary>
        public static SettingsService Settings { get; private set; } = null!;
        public static Database Db { get; private set; } = null!;
        public static HistoryService History { get; private set; } = null!;
        public static BookmarkService Bookmarks { get; private set; } = null!;
        public static DownloadService Downloads { get; private set; } = null!;
        public static PasswordVault Vault { get; private set; } = null!;
        public static ContentBlocker Blocker { get; private set; } = null!;
        public static TranslationService Translator { get; private set; } = null!;

        public App()
        {
            InitializeComponent();

            // nothing may kill the process silently
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Log.Error("AppDomain unhandled", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error("Unobserved task exception", e.Exception);
                e.SetObserved();
            };
            UnhandledException += (_, e) =>
            {
                Log.Error("Unhandled exception: " + e.Message, e.Exception);
                // Setting Handled stops the XAML framework from ending the app after the error is
                // logged.
                e.Handled = true;
            };
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            AppPaths.EnsureCreated();
            Log.Init();
            Log.Info("=== startup ===");

            // Order matters: settings come before Loc.SetLanguage and the translator, and Db comes
            // before the four services built on it.
            Settings = SettingsService.Load();
            Loc.SetLanguage(Settings.Language);
            Db = Database.Open();
            History = new HistoryService(Db);
            Bookmarks = new BookmarkService(Db);
            Downloads = new DownloadService(Db);
            Vault = new PasswordVault(Db);
            Blocker = new ContentBlocker();
            Translator = new TranslationService(Settings);
            // The task is not awaited, so the first window can open before the blocker finishes
            // loading.
            Blocker.LoadAsync(); // fire-and-forget warmup

            Log.Info("Services ready, creating first window");
            try
            {
                var targets = StartupTargets();
                // With no targets, FirstOrDefault gives null and NewWindow falls back to the home
                // page. With targets [a, b], the window starts on a and b goes through OpenTab
                // with false.
                var first = NewWindow(incognito: false, startUrl: targets.FirstOrDefault());
                foreach (var t in targets.Skip(1))
                {
                    first.OpenTab(t, false);
                }
                Log.Info($"First window created ({targets.Count} startup target(s))");
            }
            catch (Exception ex)
            {
                Log.Error("Creating first window failed", ex);
                // Rethrown after logging, so the failure still reaches the caller rather than
                // leaving a running app with no window.
                throw;
            }
        }

        /// <summary>Every command-line argument that looks like a URL or file path
        /// (switches starting with '-' or '/' are skipped) — each becomes its own
        /// tab in the first window.</summary>
        private static List<string> StartupTargets()
        {
            var targets = new List<string>();
            try
            {
                // Skip(1) drops the executable's own path.
                foreach (var a in Environment.GetCommandLineArgs().Skip(1))
                {
                    // Spaces are trimmed before quotes, so `  "x.com" ` becomes x.com. A path such
                    // as C:\a.html is kept, but anything starting with '/' is treated as a switch.
                    var t = a.Trim().Trim('"');
                    if (t.Length == 0 || t.StartsWith('-') || t.StartsWith('/'))
                    {
                        continue;
                    }
                    targets.Add(t);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Reading command line", ex);
            }
            if (targets.Count > 0)
            {
                Log.Info("Startup targets: " + string.Join(" | ", targets));
            }
            return targets;
        }

        public static MainWindow NewWindow(bool incognito = false, string? startUrl = null)
        {
            var w = new MainWindow(incognito);
            Windows.Add(w);
            w.Closed += (_, _) =>
            {
                Windows.Remove(w);
                // The window is removed first, so the count reaches zero only when the last window
                // closes.
                if (Windows.Count == 0) Shutdown();
            };
            w.Activate();
            w.OpenTab(startUrl ?? Settings.HomePage, true);
            return w;
        }

        private static void Shutdown()
        {
            try
            {
                Settings.Save();
                // If Save throws, Dispose is skipped and only the error is logged.
                Db.Dispose();
            }
            catch (Exception ex) { Log.Error("Shutdown", ex); }
        }
    }
}
