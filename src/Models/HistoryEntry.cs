/*
 * One visited-page row with its visit time and count, plus display helpers.
 */
using System;

namespace Wamdah.Models;

public sealed class HistoryEntry
{
    public long Id { get; init; }                 // row id (for delete/restore)
    public string Url { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTimeOffset VisitedAt { get; init; }
    public int VisitCount { get; init; }
    public string Host
    {
        get
        {
            // Falls back to the raw Url when it is not a valid absolute URI.
            try { return new Uri(Url).Host; } catch { return Url; }
        }
    }
    public string VisitedDisplay => VisitedAt.LocalDateTime.ToString("g");
}
