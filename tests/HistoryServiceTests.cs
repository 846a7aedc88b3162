/*
 * Checks HistoryService against a history table emptied before each test, mixing rows inserted
 * directly with old dates and counts and rows added through AddVisit: repeat visits merge, titles
 * update, Query filters by text, start time and limit, Suggest orders by visit count, and Delete
 * and DeleteRange remove one entry, those since a time, or all.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class HistoryServiceTests
{
    private readonly HistoryService _history = new(TestProfile.Db);

    public HistoryServiceTests() => TestProfile.Db.Exec("DELETE FROM history");

    /// <summary>
    /// Inserts a row dated days back with a chosen visit count, which AddVisit cannot produce.
    /// </summary>
    private static void VisitDaysAgo(string url, string title, int days, int count = 1) =>
        TestProfile.Db.Exec("INSERT INTO history (url,title,visited_at,visit_count) VALUES ($u,$t,$a,$c)", p =>
        {
            p.AddWithValue("$u", url); p.AddWithValue("$t", title);
            p.AddWithValue("$a", DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeSeconds()); p.AddWithValue("$c", count);
        });

    [Fact]
    public void Visits_are_counted_retitled_found_and_suggested()
    {
        VisitDaysAgo("https://old.test/news", "Old news", 10, count: 5);
        _history.AddVisit("https://new.test/news", "Loading…");
        _history.AddVisit("https://new.test/news", "Loading…");
        _history.UpdateTitle("https://new.test/news", "Fresh headlines");

        var all = _history.Query(null, null, 500);
        // Query lists newest first, and the two AddVisit calls made one entry, not two.
        Assert.Equal(new[] { "https://new.test/news", "https://old.test/news" }, all.Select(h => h.Url));
        Assert.Equal(2, all[0].VisitCount);
        Assert.Equal("Fresh headlines", all[0].Title);

        Assert.Equal("https://new.test/news", Assert.Single(_history.Query(" headlines ", null, 500)).Url);
        // The start time seven days back drops the ten-day-old entry even though its URL also
        // matches.
        Assert.Equal("https://new.test/news", Assert.Single(_history.Query("news", DateTimeOffset.Now.AddDays(-7), 500)).Url);
        Assert.Single(_history.Query(null, null, 1));

        // The most visited comes first even when it is older.
        Assert.Equal(new[] { "https://old.test/news", "https://new.test/news" },
            _history.Suggest("news", 6).Select(h => h.Url));
        Assert.Empty(_history.Suggest("nothing-like-this", 6));
    }

    [Fact]
    public void Delete_and_DeleteRange_remove_one_entry_a_range_or_everything()
    {
        VisitDaysAgo("https://a.test/", "A", 30);
        VisitDaysAgo("https://b.test/", "B", 3);
        _history.AddVisit("https://c.test/", "C");
        _history.AddVisit("https://d.test/", "D");

        _history.Delete(_history.Query("d.test", null, 500).Single().Id);
        Assert.Equal(3, _history.Query(null, null, 500).Count);

        // Removes entries newer than seven days, B and C, leaving only the thirty-day-old A.
        _history.DeleteRange(DateTimeOffset.Now.AddDays(-7));
        Assert.Equal("https://a.test/", Assert.Single(_history.Query(null, null, 500)).Url);

        _history.DeleteRange(null);
        Assert.Empty(_history.Query(null, null, 500));
    }
}
