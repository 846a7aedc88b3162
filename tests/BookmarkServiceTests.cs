/*
 * Exercises BookmarkService on the shared test database: adding to the default or a named list,
 * filtering All by list and text, removing every bookmark for a URL, and moving one with Update.
 * The table is not emptied between tests, so each case uses its own URLs, titles and list names to
 * keep the exact matches true.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class BookmarkServiceTests
{
    private readonly BookmarkService _bookmarks = new(TestProfile.Db);

    [Fact]
    public void Add_lands_in_the_default_or_named_list_and_All_filters_by_list_and_search()
    {
        var plain = _bookmarks.Add("https://plain.test/", "Plain page");
        // The spaces around the list name are expected to be trimmed, giving Kitchen.
        var named = _bookmarks.Add("https://recipes.test/bread", "Sourdough bread", "  Kitchen  ");

        Assert.Equal(BookmarkService.DefaultList, plain.ListName);
        Assert.Equal("Kitchen", named.ListName);
        var lists = _bookmarks.Lists();
        Assert.Equal(BookmarkService.DefaultList, lists[0]);
        Assert.Contains("Kitchen", lists);

        Assert.Equal(new[] { named.Id }, _bookmarks.All("Kitchen").Select(b => b.Id));
        Assert.Equal(new[] { named.Id }, _bookmarks.All(search: " sourdough ").Select(b => b.Id));
        Assert.Equal(new[] { named.Id }, _bookmarks.All(search: "recipes.test").Select(b => b.Id));
        // Both filters must hold at once: Plain matches only the default-list bookmark, which is
        // outside Kitchen, so nothing comes back.
        Assert.Empty(_bookmarks.All("Kitchen", "Plain"));
    }

    [Fact]
    public void The_star_toggles_through_Exists_and_RemoveByUrl()
    {
        var changes = 0;
        _bookmarks.Changed += (_, _) => changes++;
        _bookmarks.Add("https://star.test/", "Star", "One");
        _bookmarks.Add("https://star.test/", "Star again", "Two");
        Assert.True(_bookmarks.Exists("https://star.test/"));

        _bookmarks.RemoveByUrl("https://star.test/");

        Assert.False(_bookmarks.Exists("https://star.test/"));
        // xUnit makes a fresh instance for each test, so the handler counts only the two Adds and
        // the one RemoveByUrl: three events.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void Update_renames_and_moves_a_bookmark_to_another_list()
    {
        var b = _bookmarks.Add("https://move.test/", "Old name", "From");

        _bookmarks.Update(b.Id, "New name", "To");

        Assert.Empty(_bookmarks.All("From", "move.test"));
        var moved = Assert.Single(_bookmarks.All("To", "move.test"));
        Assert.Equal("New name", moved.Title);
    }
}
