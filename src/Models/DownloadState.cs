namespace Wamdah.Models;

/// <summary>
/// Where a download stands. InProgress is 0 because the downloads table's state column defaults to
/// 0, so a row written without a state reads as still running.
/// </summary>
public enum DownloadState
{
    InProgress = 0,
    Completed,
    Interrupted,
    Cancelled,
}
