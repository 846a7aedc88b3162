/*
 * Seeds the downloads table with raw rows and checks what a new DownloadService builds from them:
 * the order and states of Items, ClearAll, and that Pause, Resume and Cancel leave a loaded record
 * alone. Each test starts from an empty table because xUnit constructs the class anew for every
 * test.
 */
using Wamdah.Models;
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class DownloadServiceTests
{
    public DownloadServiceTests() => TestProfile.Db.Exec("DELETE FROM downloads");

    /// <summary>
    /// Inserts one row directly, storing the state as its integer value and the start time as Unix
    /// seconds minutesAgo minutes back, so tests control order and state without running a
    /// download.
    /// </summary>
    private static void Row(string name, DownloadState state, long total, long received, int minutesAgo) =>
        TestProfile.Db.Exec("INSERT INTO downloads (url,file_name,file_path,total,received,state,started_at) VALUES ($u,$n,$p,$t,$r,$s,$a)", p =>
        {
            p.AddWithValue("$u", "https://files.test/" + name); p.AddWithValue("$n", name); p.AddWithValue("$p", "/tmp/" + name);
            p.AddWithValue("$t", total); p.AddWithValue("$r", received); p.AddWithValue("$s", (int)state);
            p.AddWithValue("$a", DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToUnixTimeSeconds());
        });

    /// <summary>
    /// Counts rows matching a raw SQL condition appended to the query.
    /// </summary>
    private static long Count(string where) => TestProfile.Db.ExecScalarLong("SELECT COUNT(*) FROM downloads WHERE " + where);

    [Fact]
    public void Earlier_downloads_load_newest_first_and_one_left_running_is_interrupted()
    {
        Row("old.zip", DownloadState.Completed, 2048, 2048, 60);
        Row("halfway.iso", DownloadState.InProgress, 4096, 1024, 5);
        Row("stopped.pdf", DownloadState.Cancelled, 0, 10, 30);

        var items = new DownloadService(TestProfile.Db).Items;

        // Order follows started_at, newest first: 5, then 30, then 60 minutes ago.
        Assert.Equal(new[] { "halfway.iso", "stopped.pdf", "old.zip" }, items.Select(d => d.FileName));
        // The row stored as in progress comes back Interrupted; the others keep their states.
        Assert.Equal(new[] { DownloadState.Interrupted, DownloadState.Cancelled, DownloadState.Completed }, items.Select(d => d.State));
        // 1024 of 4096 bytes gives 25.
        Assert.Equal(25, items[0].Progress);
        Assert.Equal("/tmp/halfway.iso", items[0].FilePath);
        Assert.Equal(2048, items[2].TotalBytes);
        Assert.Equal(0, Count("state=0"));
    }

    [Fact]
    public void ClearAll_empties_the_list_and_the_table()
    {
        Row("a.txt", DownloadState.Completed, 1, 1, 1);
        var downloads = new DownloadService(TestProfile.Db);

        downloads.ClearAll();

        Assert.Empty(downloads.Items);
        Assert.Equal(0, Count("1=1"));
    }

    [Fact]
    public void Pause_Resume_and_Cancel_without_a_live_operation_change_nothing()
    {
        Row("done.bin", DownloadState.Completed, 8, 8, 1);
        var downloads = new DownloadService(TestProfile.Db);
        var record = Assert.Single(downloads.Items);

        downloads.Pause(record);
        downloads.Resume(record);
        downloads.Cancel(record);

        Assert.Equal(DownloadState.Completed, record.State);
        Assert.Equal(1, Count("state=" + (int)DownloadState.Completed));
    }
}
