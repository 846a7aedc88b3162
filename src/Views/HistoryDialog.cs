/*
 * Shows browsing history in a dialog filtered by a search box and a time range, and lets the user
 * open, delete or clear entries. Every change to the search text or range calls Reload, which
 * queries App.History again and rebinds the list. The constructor also calls Reload once so the
 * list is filled when the dialog opens. Opening passes the selected URLs to the owning MainWindow
 * and hides the dialog. Deleting reloads the list, and clearing a range asks for confirmation
 * first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

using Wamdah.Models;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Tools / Browsing history. Searchable and range-filtered; double-click
/// opens an entry.
/// </summary>
public sealed class HistoryDialog : ContentDialog
{
    /// <summary>
    /// Window whose OpenTab receives the URLs of opened entries.
    /// </summary>
    private readonly MainWindow _owner;
    private readonly TextBox _search;
    private readonly ComboBox _range;
    private readonly ListView _list;

    public HistoryDialog(MainWindow owner)
    {
        _owner = owner;

        _search = new TextBox { PlaceholderText = Loc.T("common.search") };
        _search.TextChanged += (_, _) => Reload();

        // The item order must match the indexes From switches on: 0 today, 1 week, anything else
        // all time. Index 2 makes all time the default.
        _range = new ComboBox
        {
            ItemsSource = new[]
            {
                Loc.T("history.today"),
                Loc.T("history.week"),
                Loc.T("history.all"),
            },
            SelectedIndex = 2,
        };
        _range.SelectionChanged += (_, _) => Reload();

        // Extended selection allows several rows to be picked with Ctrl or Shift, and open and
        // delete act on all of them.
        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Extended,
            Height = 420,
        };

        _list.ItemTemplate = DialogKit.Template(
            "<Grid ColumnSpacing=\"10\" Padding=\"0,6\">\n" +
            "  <Grid.ColumnDefinitions>\n" +
            "    <ColumnDefinition Width=\"*\"/>\n" +
            "    <ColumnDefinition Width=\"Auto\"/>\n" +
            "  </Grid.ColumnDefinitions>\n" +
            "  <StackPanel Grid.Column=\"0\">\n" +
            "    <TextBlock Text=\"{Binding Title}\" TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "    <TextBlock Text=\"{Binding Url}\" Opacity=\"0.6\" FontSize=\"12\"\n" +
            "               TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "  </StackPanel>\n" +
            "  <TextBlock Grid.Column=\"1\" Text=\"{Binding VisitedDisplay}\" Opacity=\"0.6\"\n" +
            "             FontSize=\"12\" VerticalAlignment=\"Center\"/>\n" +
            "</Grid>");

        _list.DoubleTapped += (_, _) => OpenSelected();

        var open = new Button { Content = Loc.T("common.open") };
        open.Click += (_, _) => OpenSelected();

        var deleteOne = new Button { Content = Loc.T("common.delete") };
        deleteOne.Click += (_, _) => DeleteSelected();

        var clearRange = new Button { Content = Loc.T("history.clearRange") };
        // The handler awaits the confirmation flow so its steps run in order.
        clearRange.Click += async (_, _) => await ClearRangeAsync();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        toolbar.Children.Add(open);
        toolbar.Children.Add(deleteOne);
        toolbar.Children.Add(clearRange);

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_search, 0);
        Grid.SetColumn(_range, 1);
        header.Children.Add(_search);
        header.Children.Add(_range);

        Content = new StackPanel
        {
            Width = 720,
            Spacing = 10,
            Children = { header, _list, toolbar },
        };

        DialogKit.Dress(this, Loc.T("history.title"));
        // Fills the list for the initial empty search and all-time range.
        Reload();
    }

    /// <summary>Earliest visit the selected range covers, or null for all.</summary>
    private System.DateTimeOffset? From() => _range.SelectedIndex switch
    {
        0 => System.DateTimeOffset.Now.Date,           // Today
        1 => System.DateTimeOffset.Now.AddDays(-7),     // This week
        _ => null,                                       // All time
    };

    /// <summary>Rebinds the list to the current search and range.</summary>
    private void Reload()
    {
        // Range 0 starts at local midnight today, and range 1 starts exactly seven days before
        // now. For example, at 15:00 on a Friday, range 1 covers visits since 15:00 the previous
        // Friday. The result is capped at 500 rows.
        var rows = App.History.Query(_search.Text, From(), 500);
        // An empty result still replaces ItemsSource with a new empty list, so the earlier rows
        // disappear.
        _list.ItemsSource = rows.Count > 0 ? rows : new System.Collections.Generic.List<HistoryEntry>();
    }

    /// <summary>Opens every selected entry in a tab and closes the dialog.</summary>
    private void OpenSelected()
    {
        // The selection is copied first so the loop does not walk the live SelectedItems
        // collection. The dialog hides afterwards even if nothing was selected.
        foreach (var row in _list.SelectedItems.OfType<HistoryEntry>().ToList())
            _owner.OpenTab(row.Url, false);
        Hide();
    }

    /// <summary>Deletes the selected entries.</summary>
    private void DeleteSelected()
    {
        // Entries are deleted one at a time by Id, and Reload then drops them from the list.
        foreach (var row in _list.SelectedItems.OfType<HistoryEntry>().ToList())
            App.History.Delete(row.Id);
        Reload();
    }

    /// <summary>Deletes every visit inside the selected range, after confirming.</summary>
    private async Task ClearRangeAsync()
    {
        // Sharing this dialog's XamlRoot puts the confirmation in the same window, and Loc.Flow
        // supplies the text direction.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            FlowDirection = Loc.Flow,
            Title = Loc.T("history.title"),
            Content = Loc.T("history.confirmClear"),
            PrimaryButtonText = Loc.T("common.delete"),
            CloseButtonText = Loc.T("common.cancel"),
        };
        // WinUI allows only one ContentDialog open at a time, and ShowAsync throws if another is
        // open, so this dialog hides first. It is not shown again after the confirmation.
        Hide();
        // Only the Delete button clears anything. For the all-time range From returns null, which
        // is passed to DeleteRange unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            App.History.DeleteRange(From());
    }
}
