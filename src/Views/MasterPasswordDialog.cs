/*
 * Shows a modal prompt that either sets up the vault with a new master password or unlocks an
 * existing one, depending on the creating flag given to the constructor. The primary-button
 * handler checks the input and calls App.Vault. On any failure it shows a message and cancels the
 * click, so the dialog stays open for another try. Succeeded becomes true only after Initialize
 * returns or Unlock reports true. EnsureUnlockedAsync reads Succeeded once ShowAsync completes, to
 * tell callers whether the vault can now be used.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Wamdah.Services;

namespace Wamdah.Views;

/// <summary>
/// Prompts for the master password, either to create it or to unlock the vault.
/// </summary>
public sealed class MasterPasswordDialog : ContentDialog
{
    private readonly PasswordBox _first, _second;
    private readonly TextBlock _error;
    private readonly bool _creating;

    public MasterPasswordDialog(bool creating)
    {
        _creating = creating;
        _first = new PasswordBox { PlaceholderText = "••••••••" };
        _second = new PasswordBox { PlaceholderText = "••••••••" };
        _error = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };

        _first.Header = Loc.T("passwords.master");
        _second.Header = Loc.T("passwords.confirm");
        _second.Visibility = creating ? Visibility.Visible : Visibility.Collapsed;

        var panel = new StackPanel { Width = 340, Spacing = 10 };
        panel.Children.Add(DialogKit.Caption(creating
                ? "This password protects your saved logins. It is never stored — only a key derived from it is, and that key is additionally sealed to this Windows account."
                : "Enter your master password to unlock saved logins."));
        panel.Children.Add(_first);
        panel.Children.Add(_second);
        panel.Children.Add(_error);
        Content = panel;

        DialogKit.Dress(this, creating ? Loc.T("passwords.create") : Loc.T("passwords.unlock"));
        PrimaryButtonText   = Loc.T("common.ok");
        CloseButtonText     = Loc.T("common.cancel");
        DefaultButton       = ContentDialogButton.Primary;

        PrimaryButtonClick += OnPrimary;
        Opened += (_, _) => _first.Focus(FocusState.Programmatic);
    }

    public bool Succeeded { get; private set; }

    private void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // A null Password is treated as an empty string. In create mode that fails the length
        // check; in unlock mode it goes to Unlock as an empty string.
        string pw = _first.Password ?? "";
        if (_creating)
        {
            // The checks run in order, length before match. For example, a 5-character password
            // typed identically in both boxes still reports too short.
            if (pw.Length < 8) { Fail(Loc.T("passwords.tooShort"), args); return; }
            if (pw != _second.Password) { Fail(Loc.T("passwords.mismatch"), args); return; }
            App.Vault.Initialize(pw);
            Succeeded = true;
        }
        else
        {
            // When Unlock returns false, Succeeded stays false and the dialog stays open.
            if (!App.Vault.Unlock(pw)) { Fail(Loc.T("passwords.wrong"), args); return; }
            Succeeded = true;
        }
    }

    private void Fail(string message, ContentDialogButtonClickEventArgs args)
    {
        _error.Text = message; _error.Visibility = Visibility.Visible;
        args.Cancel = true;   // keep the dialog open, let them try again
    }

    /// <summary>True when the vault is usable by the end of the call.</summary>
    public static async Task<bool> EnsureUnlockedAsync(XamlRoot root)
    {
        if (App.Vault.IsUnlocked) return true;
        // Create mode is chosen when the vault is not yet initialized. Closing or cancelling the
        // dialog leaves Succeeded false, so the method then returns false.
        var dialog = new MasterPasswordDialog(!App.Vault.IsInitialized) { XamlRoot = root };
        await dialog.ShowAsync();
        return dialog.Succeeded;
    }
}
