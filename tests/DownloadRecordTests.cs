/*
 * Checks the Progress percentage and size text DownloadRecord derives from its byte counts.
 */
using Wamdah.Models;
using Xunit;

namespace Wamdah.Tests;

public class DownloadRecordTests
{
    [Fact]
    public void Progress_and_SizeDisplay_with_a_known_total()
    {
        var r = new DownloadRecord { TotalBytes = 4 * 1024 * 1024, ReceivedBytes = 1024 * 1024 };

        Assert.Equal(25, r.Progress);
        Assert.Equal($"{1:0.#} MB / {4:0.#} MB", r.SizeDisplay);
        // Received bytes beyond the total still cap Progress at 100.
        r.ReceivedBytes = 5 * 1024 * 1024;
        Assert.Equal(100, r.Progress);
    }

    [Fact]
    public void Progress_and_SizeDisplay_with_an_unknown_total()
    {
        var r = new DownloadRecord { ReceivedBytes = 1536 };

        // With no total, Progress is 0 and only the received 1536 bytes show, as 1.5 KB.
        Assert.Equal(0, r.Progress);
        Assert.Equal($"{1.5:0.#} KB", r.SizeDisplay);
    }
}
