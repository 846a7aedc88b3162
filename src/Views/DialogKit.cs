using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// The small pieces every dialog built in code shares, so they all look alike and follow the
/// current language: item templates from markup, the dialog's dressing, captions and section
/// headers.
/// </summary>
public static class DialogKit
{
    /// <summary>
    /// Wraps item-template markup (no DataTemplate root, bindings to the row's properties) in a
    /// DataTemplate and loads it.
    /// </summary>
    public static DataTemplate Template(string xaml) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + xaml + "</DataTemplate>");

    /// <summary>
    /// Title, flow direction, WinUI's default dialog style and a close button in the current
    /// language. Dialogs with buttons of their own set them after this call.
    /// </summary>
    public static void Dress(ContentDialog dialog, string title)
    {
        dialog.Title = title;
        dialog.FlowDirection = Loc.Flow;
        // A dialog built in code gets no implicit style, so it takes the default one by key.
        dialog.Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"];
        dialog.CloseButtonText = Loc.T("common.close");
    }

    /// <summary>The small wrapped help text under a control.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        Opacity = 0.7,
    };

    /// <summary>Heads a group of settings.</summary>
    public static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        Margin = new Thickness(0, 12, 0, 0),
    };
}
