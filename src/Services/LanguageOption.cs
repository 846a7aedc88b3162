namespace Wamdah.Services;

/// <summary>A display-language choice, exposed in English and Arabic.</summary>
public sealed record LanguageOption(string Code, string English, string Arabic)
{
    /// <summary>
    /// Chosen at read time, so the same option shows in whichever direction is current when it is
    /// displayed.
    /// </summary>
    public string Display => Loc.IsRtl ? Arabic : English;
}
