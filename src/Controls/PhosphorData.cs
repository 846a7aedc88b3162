namespace Wamdah.Controls;

/// <summary>
/// Icon name to the two path-data layers DuotoneIcon draws: the backdrop at reduced opacity and
/// the foreground at full. The icon art is not part of this source, so this is a blank
/// placeholder with no entries; an unknown name collapses to nothing in DuotoneIcon.
/// </summary>
public static class PhosphorData
{
    public static readonly Dictionary<string, (string Backdrop, string Foreground)> Icons = new();
}
