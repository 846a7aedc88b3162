/*
 * Exercises PasswordVault on the shared test database: initializing with a master password, saving
 * and revealing a login, locking and unlocking, changing the master password, and replacing a
 * saved secret. Every test calls Initialize again on the same database and uses its own origin, so
 * ForOrigin finds exactly one entry per test.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class PasswordVaultTests
{
    /// <summary>
    /// Reads the one login saved for the origin and returns its plaintext, asserted non-null.
    /// </summary>
    private static string Secret(PasswordVault vault, string origin) =>
        vault.Reveal(Assert.Single(vault.ForOrigin(origin)))!;

    [Fact]
    public void A_login_saved_under_a_new_master_password_is_revealed()
    {
        var vault = new PasswordVault(TestProfile.Db);
        vault.Initialize("correct horse");
        Assert.True(vault.IsInitialized && vault.IsUnlocked);

        vault.Save("https://mail.test", "amal", "s3cret!");

        Assert.True(vault.HasEntry("https://mail.test", "amal"));
        Assert.Equal("s3cret!", Secret(vault, "https://mail.test"));
    }

    [Fact]
    public void Lock_then_only_the_right_master_password_unlocks()
    {
        var vault = new PasswordVault(TestProfile.Db);
        vault.Initialize("right password");
        vault.Save("https://lock.test", "u", "p1");
        vault.Lock();

        Assert.False(vault.IsUnlocked);
        // While locked, Reveal returns null instead of the secret.
        Assert.Null(vault.Reveal(Assert.Single(vault.ForOrigin("https://lock.test"))));
        Assert.False(vault.Unlock("wrong password"));
        Assert.False(vault.IsUnlocked);
        // A second vault on the same database accepts the password, so the check rests on stored
        // data rather than on the instance that set it.
        Assert.True(new PasswordVault(TestProfile.Db).Unlock("right password"));
        Assert.True(vault.Unlock("right password"));
        Assert.Equal("p1", Secret(vault, "https://lock.test"));
    }

    [Fact]
    public void Changing_the_master_password_keeps_saved_logins_readable()
    {
        var vault = new PasswordVault(TestProfile.Db);
        vault.Initialize("first password");
        vault.Save("https://change.test", "u", "kept");

        // A wrong current password refuses the change.
        Assert.False(vault.ChangeMasterPassword("not it", "second password"));
        Assert.True(vault.ChangeMasterPassword("first password", "second password"));
        vault.Lock();

        Assert.False(vault.Unlock("first password"));
        Assert.True(vault.Unlock("second password"));
        Assert.Equal("kept", Secret(vault, "https://change.test"));
    }

    [Fact]
    public void Saving_the_same_origin_and_user_again_replaces_the_secret()
    {
        var vault = new PasswordVault(TestProfile.Db);
        vault.Initialize("replace password");
        vault.Save("https://replace.test", "u", "old");
        vault.Save("https://replace.test", "u", "new");

        Assert.Equal("new", Secret(vault, "https://replace.test"));
    }
}
