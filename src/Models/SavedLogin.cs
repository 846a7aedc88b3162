/*
 * Data for one saved login: origin, username and the stored secret bytes.
 */
namespace Wamdah.Models;

/// <summary>A site:username pair with its stored secret.</summary>
public sealed class SavedLogin
{
    public long Id { get; init; }
    public string Origin { get; init; } = "";
    public string Username { get; init; } = "";
    public byte[] Secret { get; init; } = System.Array.Empty<byte>();
    public System.DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// The only settable member; null until assigned.
    /// </summary>
    public string? Revealed { get; set; }
}
