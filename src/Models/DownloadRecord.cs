/*
 * Tracks one download's bytes and state and raises PropertyChanged so bound views refresh. Setting
 * ReceivedBytes or TotalBytes also announces Progress and SizeDisplay, and setting State announces
 * IsActive and StateDisplay, because those read-only values are computed from them. Set skips
 * unchanged values, so rewriting the same value fires no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Wamdah.Services;

namespace Wamdah.Models;

public sealed class DownloadRecord : INotifyPropertyChanged
{
    public long Id { get; set; }          // DB id, for persisting state
    public string Url { get; init; } = "";
    public string FileName { get; init; } = "";
    private string _filePath = "";
    public string FilePath { get => _filePath; set => Set(ref _filePath, value); }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;

    private long _received;
    public long ReceivedBytes
    {
        get => _received;
        set { Set(ref _received, value); Notify(nameof(Progress)); Notify(nameof(SizeDisplay)); }
    }

    private long _total;
    public long TotalBytes
    {
        get => _total;
        set { Set(ref _total, value); Notify(nameof(Progress)); Notify(nameof(SizeDisplay)); }
    }

    private DownloadState _state;
    public DownloadState State
    {
        get => _state;
        set { Set(ref _state, value); Notify(nameof(IsActive)); Notify(nameof(StateDisplay)); }
    }
    public bool IsActive => State == DownloadState.InProgress;

    /// <summary>
    /// Percent from 0 to 100, capped at 100 if more bytes arrive than the total; e.g. 512 of 2048
    /// gives 25. An unknown total of 0 yields 0 rather than dividing by zero.
    /// </summary>
    public double Progress => TotalBytes > 0
        ? System.Math.Min(100.0, ReceivedBytes * 100.0 / TotalBytes)
        : 0;

    public string SizeDisplay => TotalBytes > 0
        ? $"{Human(ReceivedBytes)} / {Human(TotalBytes)}"
        : Human(ReceivedBytes);

    /// <summary>
    /// Any state not listed falls back to the in-progress text.
    /// </summary>
    public string StateDisplay => State switch
    {
        DownloadState.Completed => Loc.T("downloads.completed"),
        DownloadState.InProgress => Loc.T("downloads.inProgress"),
        DownloadState.Interrupted => Loc.T("downloads.failed"),
        DownloadState.Cancelled => Loc.T("downloads.cancel"),
        _ => Loc.T("downloads.inProgress"),
    };

    public static string Human(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until below 1024 or at TB; e.g. 1536 gives "1.5 KB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        Notify(name!);
    }
    void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? ""));
}
