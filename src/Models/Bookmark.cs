/*
 * Plain data record for a saved link; new bookmarks default to the "Bookmarks bar" list.
 */
namespace Wamdah.Models;

public sealed class Bookmark
{
    public long Id { get; init; }
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string ListName { get; set; } = "Bookmarks bar";
    public DateTimeOffset AddedAt { get; init; }
}
