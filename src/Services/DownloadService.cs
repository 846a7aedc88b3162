/*
 * Tracks the engine's downloads for every tab and keeps them in the downloads table. At start it
 * loads the earlier downloads, newest first; a row an earlier run left in progress cannot go on,
 * so it becomes interrupted. Attach hooks a tab's engine: each download is saved where the
 * settings say (or where the user picks), becomes a DownloadRecord at the top of Items, and its
 * progress and state flow into the record through the tab's dispatcher, since Items is bound to
 * the Downloads dialog. Downloads from incognito tabs are listed but never written to the table.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Wamdah.Models;
using Windows.Storage.Pickers;

namespace Wamdah.Services;

/// <summary>The download manager shared by every window.</summary>
public sealed class DownloadService
{
    private readonly Database _db;
    // Records whose engine operation is still live in this run; only these can be paused,
    // resumed or cancelled.
    private readonly Dictionary<DownloadRecord, CoreWebView2DownloadOperation> _live = new();

    public ObservableCollection<DownloadRecord> Items { get; } = new();

    public DownloadService(Database db)
    {
        _db = db;
        _db.Exec("UPDATE downloads SET state=$i WHERE state=$p",
            p => { p.AddWithValue("$i", (int)DownloadState.Interrupted); p.AddWithValue("$p", (int)DownloadState.InProgress); });
        _db.Query("SELECT id,url,file_name,file_path,total,received,state,started_at FROM downloads ORDER BY started_at DESC, id DESC",
            null, r => Items.Add(new DownloadRecord
            {
                Id = r.GetInt64(0), Url = r.GetString(1), FileName = r.GetString(2), FilePath = r.GetString(3),
                TotalBytes = r.GetInt64(4), ReceivedBytes = r.GetInt64(5), State = (DownloadState)r.GetInt32(6),
                StartedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(7)),
            }));
    }

    /// <summary>Hands this tab's downloads to the manager.</summary>
    public void Attach(CoreWebView2 core, DispatcherQueue dispatcher, bool incognito) =>
        core.DownloadStarting += async (_, e) =>
        {
            // The deferral holds the download until its path is chosen, including while the save
            // picker is open.
            var deferral = e.GetDeferral();
            try
            {
                // Read from the saved file, which every settings change writes at once, so this
                // service needs no reference to the app.
                var settings = SettingsService.Load();
                var name = Path.GetFileName(e.ResultFilePath);
                var path = settings.AskWhereToSave
                    ? await PickPathAsync(name)
                    : Path.Combine(settings.DownloadDirectory, name);
                // Cancelling the picker cancels the download.
                if (path is null) { e.Cancel = true; return; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                e.ResultFilePath = path;
                Track(e.DownloadOperation, path, dispatcher, incognito);
            }
            catch (Exception ex) { Log.Error("DownloadStarting", ex); }
            finally { deferral.Complete(); }
        };

    private void Track(CoreWebView2DownloadOperation op, string path, DispatcherQueue dispatcher, bool incognito)
    {
        var record = new DownloadRecord
        {
            Url = op.Uri, FileName = Path.GetFileName(path), FilePath = path,
            // An unknown size is kept as 0, which the record shows as unknown.
            TotalBytes = Math.Max(0, op.TotalBytesToReceive), State = DownloadState.InProgress,
        };
        if (!incognito)
        {
            _db.Exec("INSERT INTO downloads (url,file_name,file_path,total,state,started_at) VALUES ($u,$n,$p,$t,$s,$a)", p =>
            {
                p.AddWithValue("$u", record.Url); p.AddWithValue("$n", record.FileName); p.AddWithValue("$p", path);
                p.AddWithValue("$t", record.TotalBytes); p.AddWithValue("$s", (int)record.State);
                p.AddWithValue("$a", record.StartedAt.ToUnixTimeSeconds());
            });
            record.Id = _db.ExecScalarLong("SELECT last_insert_rowid()");
        }
        _live[record] = op;
        Items.Insert(0, record);

        op.BytesReceivedChanged += (_, _) => dispatcher.TryEnqueue(() =>
        {
            record.ReceivedBytes = op.BytesReceived;
            record.TotalBytes = Math.Max(0, op.TotalBytesToReceive);
            Persist(record);
        });
        op.StateChanged += (_, _) => dispatcher.TryEnqueue(() =>
        {
            record.ReceivedBytes = op.BytesReceived;
            // Pause reports Interrupted while CanResume is true; such a download stays live.
            record.State = op.State switch
            {
                CoreWebView2DownloadState.Completed => DownloadState.Completed,
                CoreWebView2DownloadState.Interrupted when op.CanResume => DownloadState.InProgress,
                CoreWebView2DownloadState.Interrupted when op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled
                    => DownloadState.Cancelled,
                CoreWebView2DownloadState.Interrupted => DownloadState.Interrupted,
                _ => DownloadState.InProgress,
            };
            if (record.State != DownloadState.InProgress) _live.Remove(record);
            Persist(record);
        });
    }

    public void Pause(DownloadRecord record)
    {
        if (_live.TryGetValue(record, out var op)) op.Pause();
    }

    public void Resume(DownloadRecord record)
    {
        if (_live.TryGetValue(record, out var op)) op.Resume();
    }

    public void Cancel(DownloadRecord record)
    {
        if (!_live.TryGetValue(record, out var op)) return;
        op.Cancel();
        _live.Remove(record);
        record.State = DownloadState.Cancelled;
        Persist(record);
    }

    /// <summary>Empties the list and the table; downloads still running carry on unlisted.</summary>
    public void ClearAll()
    {
        Items.Clear();
        _live.Clear();
        _db.Exec("DELETE FROM downloads");
    }

    /// <summary>Writes the record's progress to its row; incognito records have none.</summary>
    private void Persist(DownloadRecord record)
    {
        if (record.Id == 0) return;
        _db.Exec("UPDATE downloads SET total=$t, received=$r, state=$s WHERE id=$id", p =>
        {
            p.AddWithValue("$t", record.TotalBytes); p.AddWithValue("$r", record.ReceivedBytes);
            p.AddWithValue("$s", (int)record.State); p.AddWithValue("$id", record.Id);
        });
    }

    /// <summary>Asks where to save the file; null when the user cancels.</summary>
    private static async Task<string?> PickPathAsync(string name)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.Downloads, SuggestedFileName = name };
        // The picker needs at least one file type; "." stands for a name without an extension.
        var ext = Path.GetExtension(name);
        picker.FileTypeChoices.Add(ext.Length > 0 ? ext : "*", new List<string> { ext.Length > 0 ? ext : "." });
        // In a desktop app the picker needs an owning window: the browser window the download
        // started from is the active one.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, GetActiveWindow());
        var file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();
}
