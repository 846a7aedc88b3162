/*
 * Shows saved logins from App.Vault in a searchable list, with buttons to unlock, show, copy,
 * delete and lock. Reload is the one refresh path: it runs when the dialog opens, on each search
 * edit, and after delete or lock. It fills the list only while the vault is unlocked and otherwise
 * shows the locked notice. Unlocking hides this dialog, asks for the master password and, on
 * success, opens a new instance on the same XamlRoot.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Wamdah.Models;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Lists saved logins and lets them be searched, revealed, copied and deleted.
/// </summary>
public sealed class PasswordsDialog : ContentDialog
{
    private readonly TextBox _search;
    private readonly ListView _list;
    private readonly TextBlock _lockedNotice;

    public PasswordsDialog()
    {
        _search = new TextBox { PlaceholderText = Loc.T("common.search") };
        _search.TextChanged += (_, _) => Reload();

        _list = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 400 };
        // Each row shows Origin and Username, with Revealed on the right. Revealed stays blank
        // until Show sets it for that login.
        _list.ItemTemplate = DialogKit.Template(@"<Grid ColumnSpacing=""10"" Padding=""0,6"">
  <Grid.ColumnDefinitions>
    <ColumnDefinition Width=""*""/>
    <ColumnDefinition Width=""Auto""/>
  </Grid.ColumnDefinitions>
  <StackPanel Grid.Column=""0"">
    <TextBlock Text=""{Binding Origin}"" TextTrimming=""CharacterEllipsis"" MaxLines=""1""/>
    <TextBlock Text=""{Binding Username}"" Opacity=""0.6"" FontSize=""12""/>
  </StackPanel>
  <TextBlock Grid.Column=""1"" Text=""{Binding Revealed, Mode=OneWay}""
             FontFamily=""Consolas"" Opacity=""0.85"" VerticalAlignment=""Center""/>
</Grid>");

        _lockedNotice = new TextBlock { Text = Loc.T("passwords.locked"), Opacity = 0.7, Margin = new Thickness(0, 8, 0, 0) };

        var unlock = new Button { Content = Loc.T("passwords.unlock") };
        unlock.Click += async (_, _) =>
        {
            // XamlRoot is captured before Hide so that the password prompt and the new dialog use
            // the same root. Hiding comes first because WinUI lets only one ContentDialog be open
            // at a time.
            var root = XamlRoot;
            Hide();
            if (!await MasterPasswordDialog.EnsureUnlockedAsync(root)) return;
            var dialog = new PasswordsDialog { XamlRoot = root };
            await dialog.ShowAsync();
        };

        var reveal = new Button { Content = Loc.T("passwords.show") };
        reveal.Click += (_, _) => RevealSelected();

        var copy = new Button { Content = Loc.T("common.copy") };
        copy.Click += (_, _) => CopySelected();

        var remove = new Button { Content = Loc.T("common.delete") };
        remove.Click += (_, _) =>
        {
            if (_list.SelectedItem is SavedLogin s) App.Vault.Delete(s.Id);
            Reload();
        };

        var lockNow = new Button { Content = Loc.T("passwords.lock") };
        lockNow.Click += (_, _) => { App.Vault.Lock(); Reload(); };

        var side = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var b in new[] { unlock, reveal, copy, remove, lockNow })
            side.Children.Add(b);

        var body = new StackPanel { Width = 660, Spacing = 10 };
        body.Children.Add(_search);
        body.Children.Add(_list);
        body.Children.Add(_lockedNotice);
        body.Children.Add(side);

        Content = body;
        DialogKit.Dress(this, Loc.T("passwords.title"));

        Opened += (_, _) => Reload();
    }

    private void Reload()
    {
        bool unlocked = App.Vault.IsUnlocked;
        _lockedNotice.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        // The search box text is passed to All on each reload. While the vault is locked,
        // ItemsSource is cleared so no entries stay listed.
        _list.ItemsSource = unlocked ? App.Vault.All(_search.Text) : null;
    }

    private void RevealSelected()
    {
        if (!App.Vault.IsUnlocked || _list.SelectedItem is not SavedLogin s) return;
        // Show works as a toggle: a login with no revealed text gets its password from Reveal, and
        // one already showing is set back to null.
        s.Revealed = s.Revealed is null ? App.Vault.Reveal(s) : null;
        // a bound string has no change notification for the password itself,
        // so re-seat the whole list
        var again = _list.ItemsSource; _list.ItemsSource = null; _list.ItemsSource = again;
        // Resetting ItemsSource drops the selection, so the same item is selected again to keep
        // Show and Copy pointed at it.
        _list.SelectedItem = s;
    }

    private void CopySelected()
    {
        if (!App.Vault.IsUnlocked || _list.SelectedItem is not SavedLogin s) return;
        var plain = App.Vault.Reveal(s);
        // When Reveal returns null, the clipboard is left untouched.
        if (plain is null) return;
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(plain);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }
}
