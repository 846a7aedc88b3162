/*
 * Shows the app's download list in a dialog and lets the user act on the selected row. The list
 * binds directly to App.Downloads.Items, and the item template's one-way bindings on progress,
 * state and size let changes a record reports show while the dialog is open. Toolbar buttons and a
 * double-tap go through small helpers that read the list's single selection. Pause, resume and
 * cancel pass the record to App.Downloads, while open and show-in-folder start external processes
 * and log any exception instead of letting it escape.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

using Wamdah.Models;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Tools / Downloads. Live-bound to <see cref="App.Downloads"/> so the
/// bars advance while the dialog is open.
/// </summary>
public sealed class DownloadsDialog : ContentDialog
{
    private readonly ListView _list;

    public DownloadsDialog()
    {
        // Single selection fits the helpers below, which each act on the one record in
        // SelectedItem.
        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Height = 420,
            ItemsSource = App.Downloads.Items,
        };

        // DialogKit.Template turns this XAML text into the row template. The ProgressBar's Maximum
        // of 100 treats Progress as a percentage, so a value of 42 fills 42% of the bar.
        _list.ItemTemplate = DialogKit.Template(
            "<StackPanel Padding=\"0,8\" Spacing=\"4\">\n" +
            "  <TextBlock Text=\"{Binding FileName}\" TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "  <ProgressBar Value=\"{Binding Progress, Mode=OneWay}\" Maximum=\"100\" Height=\"3\"/>\n" +
            "  <StackPanel Orientation=\"Horizontal\" Spacing=\"10\">\n" +
            "    <TextBlock Text=\"{Binding StateDisplay, Mode=OneWay}\" Opacity=\"0.7\" FontSize=\"12\"/>\n" +
            "    <TextBlock Text=\"{Binding SizeDisplay, Mode=OneWay}\" Opacity=\"0.6\" FontSize=\"12\"/>\n" +
            "  </StackPanel>\n" +
            "  <TextBlock Text=\"{Binding Url}\" Opacity=\"0.45\" FontSize=\"11\"\n" +
            "             TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "</StackPanel>");

        _list.DoubleTapped += (_, _) => OpenSelected();

        var open = new Button { Content = Loc.T("common.open") };
        open.Click += (_, _) => OpenSelected();

        var showFolder = new Button { Content = Loc.T("downloads.openFolder") };
        showFolder.Click += (_, _) => ShowInFolder();

        var pause = new Button { Content = Loc.T("downloads.pause") };
        // The service method is passed as an Action<DownloadRecord> and is called only when a
        // record is selected.
        pause.Click += (_, _) => WithSelected(App.Downloads.Pause);

        var resume = new Button { Content = Loc.T("downloads.resume") };
        resume.Click += (_, _) => WithSelected(App.Downloads.Resume);

        var cancel = new Button { Content = Loc.T("downloads.cancel") };
        cancel.Click += (_, _) => WithSelected(App.Downloads.Cancel);

        var clear = new Button { Content = Loc.T("common.deleteAll") };
        // Unlike the other actions, this ignores the selection and hands the whole list to
        // ClearAll.
        clear.Click += (_, _) => App.Downloads.ClearAll();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        foreach (var button in new[] { open, showFolder, pause, resume, cancel, clear })
            toolbar.Children.Add(button);

        Content = new StackPanel
        {
            Width = 700,
            Spacing = 10,
            Children = { _list, toolbar },
        };

        DialogKit.Dress(this, Loc.T("downloads.title"));
    }

    /// <summary>Mutates the selected row, if there is one.</summary>
    private void WithSelected(System.Action<DownloadRecord> action)
    {
        // With nothing selected the click does nothing and shows no message.
        if (_list.SelectedItem is DownloadRecord record) action(record);
    }

    /// <summary>Opens the selected download with its default application.</summary>
    private void OpenSelected()
    {
        // Returns when no record is selected or its FilePath is null; otherwise path holds the
        // non-null value.
        if (_list.SelectedItem is not DownloadRecord { FilePath: { } path }) return;
        // A file that no longer exists on disk is skipped silently.
        if (!System.IO.File.Exists(path)) return;
        try
        {
            // UseShellExecute makes the operating system open the file with the application
            // associated with its type instead of running it as a program.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception ex) { Log.Error("Open download", ex); }
    }

    /// <summary>Reveals the selected download's folder in Explorer.</summary>
    private void ShowInFolder()
    {
        if (_list.SelectedItem is not DownloadRecord record) return;
        try
        {
            // Select the file itself when it still exists, otherwise just
            // open its folder.
            string arguments = System.IO.File.Exists(record.FilePath)
                ? $"/select,\"{record.FilePath}\""
                : $"\"{System.IO.Path.GetDirectoryName(record.FilePath)}\"";
            // The quotes keep a path with spaces as one argument to Explorer.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", arguments)
                    { UseShellExecute = true });
        }
        catch (System.Exception ex) { Log.Error("Show in folder", ex); }
    }
}
