/*
 * Builds a dialog in code that translates either the text in its input box or the whole page of
 * the given tab, using the language lists from TranslationService. The constructor fills both
 * language pickers, lays out the controls and wires three buttons. Text goes through
 * App.Translator into the read-only output box, while page translation and restore are handed to
 * the tab. Both translate paths share the spinner and status line. Any call that returns without
 * throwing saves the chosen target to settings, so the next dialog opens with it preselected.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Wamdah.Controls;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>Translate the current page or arbitrary text. Pick source/target from a curated list.</summary>
public sealed class TranslateDialog : ContentDialog
{
    private readonly BrowserTab _tab;
    private readonly ComboBox _source = new() { MinWidth = 200 };
    private readonly ComboBox _target = new() { MinWidth = 200 };
    private readonly TextBox _input = new() { AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _output = new() { AcceptsReturn = true, Height = 140, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressRing _busy = new() { IsActive = false, Width = 18, Height = 18 };
    private readonly TextBlock _status = new() { Opacity = 0.7 };

    public TranslateDialog(BrowserTab tab, string initialText)
    {
        _tab = tab;

        // Source entries match TranslationService.Languages one-to-one by index, which SourceCode
        // relies on when turning the selection back into a code.
        _source.ItemsSource = TranslationService.Languages.Select(l => l.Display).ToList();
        _source.SelectedIndex = 0;
        var targets = TranslationService.Targets.ToList();
        _target.ItemsSource = targets.Select(l => l.Display).ToList();
        // Preselect the saved target, falling back to English if the saved one is not listed; if
        // English is missing too, FindIndex gives -1 and nothing is selected, which TargetCode
        // treats as the first entry.
        var preferred = targets.FindIndex(l => l.Code == App.Settings.TranslateTargetLanguage);
        _target.SelectedIndex = preferred >= 0 ? preferred : targets.FindIndex(l => l.Code == "en");

        _input.Header = Loc.T("translate.input");
        _input.Text = initialText ?? "";
        _output.Header = Loc.T("translate.title");

        var translateText = new Button { Content = Loc.T("translate.selection") };
        translateText.Click += async (_, _) => await TranslateTextAsync();
        var translatePage = new Button { Content = Loc.T("translate.page") };
        translatePage.Click += async (_, _) => await TranslatePageAsync();
        var restore = new Button { Content = Loc.T("translate.restore") };
        // Clearing the status after the tab restores the page drops any earlier failure message.
        restore.Click += async (_, _) => { await _tab.RestorePageAsync(); _status.Text = ""; };

        var langs = new Grid { ColumnSpacing = 10 };
        langs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        langs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sourcePanel = new StackPanel { Spacing = 4 };
        sourcePanel.Children.Add(new TextBlock { Text = Loc.T("translate.source") });
        sourcePanel.Children.Add(_source);
        var targetPanel = new StackPanel { Spacing = 4 };
        targetPanel.Children.Add(new TextBlock { Text = Loc.T("translate.target") });
        targetPanel.Children.Add(_target);
        Grid.SetColumn(sourcePanel, 0);
        Grid.SetColumn(targetPanel, 1);
        langs.Children.Add(sourcePanel);
        langs.Children.Add(targetPanel);

        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actionRow.Children.Add(translateText);
        actionRow.Children.Add(translatePage);
        actionRow.Children.Add(restore);
        actionRow.Children.Add(_busy);
        actionRow.Children.Add(_status);

        var content = new StackPanel { Spacing = 12, Width = 620 };
        content.Children.Add(langs);
        content.Children.Add(_input);
        content.Children.Add(actionRow);
        content.Children.Add(_output);
        Content = content;

        DialogKit.Dress(this, Loc.T("translate.title"));
        // When opened with text already present, the dialog translates it at once, so passed-in
        // text shows its translation without a click.
        if (!string.IsNullOrWhiteSpace(initialText))
            Opened += async (_, _) => await TranslateTextAsync();
    }

    /// <summary>
    /// An unselected box reports -1, and Math.Max maps that to the first language.
    /// </summary>
    private string SourceCode => TranslationService.Languages[Math.Max(_source.SelectedIndex, 0)].Code;

    private string TargetCode
    {
        get
        {
            var targets = TranslationService.Targets.ToList();
            // Clamping keeps the index inside the Targets list; for example, -1 becomes 0.
            var idx = Math.Clamp(_target.SelectedIndex, 0, targets.Count - 1);
            return targets[idx].Code;
        }
    }

    private async Task TranslateTextAsync()
    {
        // Blank or whitespace-only input returns before the spinner starts, so no request is made.
        var text = _input.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        Busy(true);
        try {
            _output.Text = await App.Translator.TranslateAsync(text, TargetCode, SourceCode);
            _status.Text = "";
            RememberTarget();
        } catch (Exception ex) { Log.Error("Translate text", ex); _status.Text = Loc.T("translate.failed"); }
        finally { Busy(false); }
    }

    private async Task TranslatePageAsync()
    {
        Busy(true);
        try {
            // A false result shows the failure text but still saves the target; only a true result
            // closes the dialog, leaving the translated page visible.
            var ok = await _tab.TranslatePageAsync(TargetCode, SourceCode);
            _status.Text = ok ? "" : Loc.T("translate.failed");
            RememberTarget();
            if (ok) Hide();
        } catch (Exception ex) { Log.Error("Translate page", ex); _status.Text = Loc.T("translate.failed"); }
        finally { Busy(false); }
    }

    private void RememberTarget()
    {
        App.Settings.TranslateTargetLanguage = TargetCode;
        App.Settings.Save();
    }

    private void Busy(bool on)
    {
        _busy.IsActive = on;
        // Switching the spinner off leaves whatever the caller wrote to the status line, such as a
        // failure message, in place.
        _status.Text = on ? Loc.T("translate.working") : _status.Text;
    }
}
