namespace Wamdah.Services;

/// <summary>How the window arranges its browser chrome. Saved by name in settings.json.</summary>
public enum ChromeLayout
{
    Standard,
}
