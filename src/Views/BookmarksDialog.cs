using System;
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Wamdah.Models;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Bookmarks and lists. Searchable within the chosen list; opens the selected bookmarks in tabs,
/// deletes them, and renames a bookmark or moves it to another or a new list.
/// </summary>
public sealed class BookmarksDialog : ContentDialog
{
    private readonly MainWindow _owner;
    private readonly TextBox _search;
    private readonly ComboBox _lists;
    private readonly ListView _list;
    private readonly TextBox _name;
    private readonly ComboBox _moveTo;
    private readonly TextBox _newList;

    public BookmarksDialog(MainWindow owner)
    {
        _owner = owner;

        _search = new TextBox { PlaceholderText = Loc.T("common.search") };
        _search.TextChanged += (_, _) => ReloadRows();

        _lists = new ComboBox { PlaceholderText = Loc.T("bookmark.list"), MinWidth = 200 };
        _lists.SelectionChanged += (_, _) => ReloadRows();

        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Extended,
            Height = 380,
        };

        _list.ItemTemplate = DialogKit.Template(
            "<StackPanel Padding=\"0,6\">\n" +
            "  <TextBlock Text=\"{Binding Title}\" TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "  <TextBlock Text=\"{Binding Url}\" Opacity=\"0.6\" FontSize=\"12\"\n" +
            "             TextTrimming=\"CharacterEllipsis\" MaxLines=\"1\"/>\n" +
            "</StackPanel>");

        _list.DoubleTapped += (_, _) => OpenSelected();
        // The editor below the list follows the selected bookmark.
        _list.SelectionChanged += (_, _) => ShowSelected();

        var open = new Button { Content = Loc.T("common.open") };
        open.Click += (_, _) => OpenSelected();

        var delete = new Button { Content = Loc.T("common.delete") };
        delete.Click += (_, _) => DeleteSelected();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        toolbar.Children.Add(open);
        toolbar.Children.Add(delete);

        _name = new TextBox { Header = Loc.T("common.name"), Width = 260 };
        _moveTo = new ComboBox { Header = Loc.T("bookmark.list"), MinWidth = 180 };
        _newList = new TextBox { Header = Loc.T("bookmark.newList"), Width = 160 };
        var save = new Button { Content = Loc.T("common.save"), VerticalAlignment = VerticalAlignment.Bottom };
        save.Click += (_, _) => SaveSelected();

        var editor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _name, _moveTo, _newList, save },
        };

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_search, 0);
        Grid.SetColumn(_lists, 1);
        header.Children.Add(_search);
        header.Children.Add(_lists);

        Content = new StackPanel
        {
            Width = 720,
            Spacing = 10,
            Children = { header, _list, toolbar, editor },
        };

        DialogKit.Dress(this, Loc.T("menu.bookmarks"));

        // Any change, from here or from a tab's star, reloads the lists and rows while the dialog
        // is open; the handler is removed on close so a closed dialog is not kept alive.
        EventHandler changed = (_, _) => Reload();
        App.Bookmarks.Changed += changed;
        Closed += (_, _) => App.Bookmarks.Changed -= changed;

        Reload();
    }

    /// <summary>
    /// Reads the lists again, so a list made by a move appears and an emptied one goes, keeping
    /// the chosen list when it still exists.
    /// </summary>
    private void Reload()
    {
        var chosen = _lists.SelectedItem as string ?? BookmarkService.DefaultList;
        var lists = App.Bookmarks.Lists();
        _lists.ItemsSource = lists;
        _moveTo.ItemsSource = lists;
        _lists.SelectedItem = lists.Contains(chosen) ? chosen : lists[0];
        ReloadRows();
    }

    /// <summary>Rebinds the rows to the chosen list and the search.</summary>
    private void ReloadRows() =>
        _list.ItemsSource = App.Bookmarks.All(_lists.SelectedItem as string, _search.Text);

    private void ShowSelected()
    {
        if (_list.SelectedItem is not Bookmark bookmark) return;
        _name.Text = bookmark.Title;
        _moveTo.SelectedItem = bookmark.ListName;
        _newList.Text = "";
    }

    /// <summary>Opens every selected bookmark in a tab of the owner window and closes the dialog.</summary>
    private void OpenSelected()
    {
        // Copied first, because opening tabs and hiding the dialog can change SelectedItems.
        foreach (var row in _list.SelectedItems.OfType<Bookmark>().ToList())
            _owner.OpenTab(row.Url, false);
        Hide();
    }

    private void DeleteSelected()
    {
        // Copied first, because each removal reloads the rows.
        foreach (var row in _list.SelectedItems.OfType<Bookmark>().ToList())
            App.Bookmarks.Remove(row.Id);
    }

    /// <summary>Renames the selected bookmark and moves it to the chosen or the new list.</summary>
    private void SaveSelected()
    {
        if (_list.SelectedItem is not Bookmark bookmark) return;
        // A new list name takes precedence over the list chosen in the combo box.
        var list = string.IsNullOrWhiteSpace(_newList.Text)
            ? _moveTo.SelectedItem as string ?? bookmark.ListName
            : _newList.Text.Trim();
        App.Bookmarks.Update(bookmark.Id, _name.Text, list);
    }
}
