/*
 * Keeps saved site logins in a SQLite table, with each password encrypted under a random 32-byte
 * data key. That data key is itself encrypted with a key derived from the master password by
 * PBKDF2-SHA256. The salt, the wrapped key and an encrypted marker are stored as JSON, protected
 * with Windows DPAPI for the current user. Initialize or a successful Unlock puts the data key in
 * memory, which Save and Reveal need, and Lock wipes it. StateChanged fires after Initialize,
 * after a successful Unlock and on every Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Wamdah.Models;

namespace Wamdah.Services;

public sealed class PasswordVault
{
    private const int Iterations = 310_000;
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const string Magic = "wamdah-vault-v1";

    /// <summary>
    /// Byte arrays are kept as Base64 strings. Iterations is saved with the rest, so Unlock derives
    /// the key with the count recorded in the file rather than the constant.
    /// </summary>
    private sealed class VaultMeta
    {
        public string Salt { get; set; } = "";
        public int Iterations { get; set; } = PasswordVault.Iterations;
        public string WrappedKey { get; set; } = "";
        public string Verifier { get; set; } = "";
    }

    private readonly Database _db;
    /// <summary>
    /// Null while locked. While unlocked it holds the plaintext data key, and Lock overwrites its
    /// bytes before dropping it.
    /// </summary>
    private byte[]? _dataKey;

    public bool IsInitialized => File.Exists(AppPaths.VaultMetaFile);
    public bool IsUnlocked => _dataKey is not null;

    public event EventHandler? StateChanged;

    public PasswordVault(Database db) => _db = db;

    /// <summary>First run: choose a master password. The data key is random and stored wrapped by
    /// the master password; logins are encrypted directly with that key.</summary>
    public void Initialize(string masterPassword)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var dataKey = RandomNumberGenerator.GetBytes(KeyBytes);
        var kek = Derive(masterPassword, salt);
        var wrapped = Encrypt(kek, dataKey);
        // The marker encrypted under the data key lets Unlock confirm that the key it unwrapped is
        // the right one.
        var verifier = Encrypt(dataKey, Encoding.UTF8.GetBytes(Magic));

        // DPAPI-protect the meta too, so the salt/wrapped key never sit on disk in the clear.
        var meta = new VaultMeta
        {
            Salt = Convert.ToBase64String(salt),
            Iterations = Iterations,
            WrappedKey = Convert.ToBase64String(wrapped),
            Verifier = Convert.ToBase64String(verifier)
        };
        var encMeta = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(meta), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.VaultMetaFile, encMeta);

        // Only the derived key is wiped here; the data key stays in memory as the unlocked state.
        CryptographicOperations.ZeroMemory(kek);
        _dataKey = dataKey;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool Unlock(string masterPassword)
    {
        if (!IsInitialized) return false;
        try
        {
            var protectedBlob = File.ReadAllBytes(AppPaths.VaultMetaFile);
            // Unprotect fails for another Windows user's blob and throws, as do bad JSON and bad
            // Base64 below. All of these end in the catch, which returns false.
            var meta = JsonSerializer.Deserialize<VaultMeta>(ProtectedData.Unprotect(protectedBlob, null, DataProtectionScope.CurrentUser));
            if (meta is null) return false;

            var kek = Derive(masterPassword, Convert.FromBase64String(meta.Salt), meta.Iterations);
            // A wrong password yields a different key, so the AES-GCM tag check fails and Decrypt
            // returns null.
            var dataKey = Decrypt(kek, Convert.FromBase64String(meta.WrappedKey));
            CryptographicOperations.ZeroMemory(kek);
            if (dataKey is null) return false;

            var check = Decrypt(dataKey, Convert.FromBase64String(meta.Verifier));
            if (check is null || Encoding.UTF8.GetString(check) != Magic) return false;

            _dataKey = dataKey;
            StateChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Vault unlock", ex);
            return false;
        }
    }

    public void Lock()
    {
        // Zeroing before dropping the reference leaves no copy of the key in the released array.
        if (_dataKey is not null) CryptographicOperations.ZeroMemory(_dataKey);
        _dataKey = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rewraps the data key under a new master password without changing stored logins.</summary>
    public bool ChangeMasterPassword(string oldPassword, string newPassword)
    {
        // Unlock checks the old password and loads the existing data key, so stored secrets stay
        // readable under the new wrapping. It also leaves the vault unlocked and raises
        // StateChanged.
        if (!Unlock(oldPassword)) return false;
        var dataKey = _dataKey!;

        // A fresh salt is used, and Encrypt draws a new nonce for both the wrapped key and the
        // verifier.
        var salt = RandomNumberGenerator.GetBytes(16);
        var kek = Derive(newPassword, salt);
        var wrapped = Encrypt(kek, dataKey);
        CryptographicOperations.ZeroMemory(kek);

        var meta = new VaultMeta
        {
            Salt = Convert.ToBase64String(salt),
            Iterations = Iterations,
            WrappedKey = Convert.ToBase64String(wrapped),
            Verifier = Convert.ToBase64String(Encrypt(dataKey, Encoding.UTF8.GetBytes(Magic)))
        };
        File.WriteAllBytes(AppPaths.VaultMetaFile, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(meta), null, DataProtectionScope.CurrentUser));
        return true;
    }

    public void Save(string origin, string username, string password)
    {
        // When the vault is locked or the origin is blank, the call returns without saving or
        // signalling anything.
        if (_dataKey is null || string.IsNullOrWhiteSpace(origin)) return;
        var secret = Encrypt(_dataKey, Encoding.UTF8.GetBytes(password));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // This is an upsert keyed on (origin, username): a second Save for the same pair replaces
        // the secret and timestamp instead of adding a row. A null username is stored as "",
        // matching HasEntry.
        _db.Exec("""
            INSERT INTO logins (origin, username, secret, updated_at) VALUES ($o,$u,$s,$t)
            ON CONFLICT(origin, username) DO UPDATE SET secret=$s, updated_at=$t
            """, p => { p.AddWithValue("$o", origin); p.AddWithValue("$u", username ?? ""); p.AddWithValue("$s", secret); p.AddWithValue("$t", now); });
    }

    public List<SavedLogin> All(string? search = null)
    {
        var list = new List<SavedLogin>();
        var sql = "SELECT id,origin,username,secret,updated_at FROM logins";
        // The search text is trimmed and wrapped in wildcards, so " mail " becomes "%mail%" and
        // matches it anywhere in the origin or username.
        if (!string.IsNullOrWhiteSpace(search)) sql += " WHERE origin LIKE $q OR username LIKE $q";
        sql += " ORDER BY origin";
        _db.Query(sql, p => { if (!string.IsNullOrWhiteSpace(search)) p.AddWithValue("$q", $"%{search.Trim()}%"); },
            r => list.Add(new SavedLogin { Id = r.GetInt64(0), Origin = r.GetString(1), Username = r.GetString(2), Secret = (byte[])r["secret"], UpdatedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(4)) }));
        return list;
    }

    public List<SavedLogin> ForOrigin(string origin)
    {
        var list = new List<SavedLogin>();
        // Matches the origin exactly and applies no ordering.
        _db.Query("SELECT id,origin,username,secret,updated_at FROM logins WHERE origin=$o", p => p.AddWithValue("$o", origin),
            r => list.Add(new SavedLogin { Id = r.GetInt64(0), Origin = r.GetString(1), Username = r.GetString(2), Secret = (byte[])r["secret"], UpdatedAt = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(4)) }));
        return list;
    }

    public bool HasEntry(string origin, string username) =>
        _db.ExecScalarLong("SELECT COUNT(*) FROM logins WHERE origin=$o AND username=$u", p => { p.AddWithValue("$o", origin); p.AddWithValue("$u", username ?? ""); }) > 0;

    public string? Reveal(SavedLogin login)
    {
        if (_dataKey is null) return null;
        // Returns null when the vault is locked or the blob fails to decrypt.
        return Decrypt(_dataKey, login.Secret) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;
    }

    public void Delete(long id) =>
        _db.Exec("DELETE FROM logins WHERE id=$id", p => p.AddWithValue("$id", id));

    /// <summary>
    /// Only rows are removed; the meta file is untouched, so the master password keeps working.
    /// </summary>
    public void DeleteAll() => _db.Exec("DELETE FROM logins", null);

    // --- crypto ---------------------------------------------------------------

    private static byte[] Derive(string password, byte[] salt, int iterations = Iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeyBytes);

    /// <summary>
    /// The blob layout is nonce (12) | ciphertext | tag (16). A 5-byte plaintext therefore gives a
    /// 33-byte blob, and every call uses a new random nonce.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plaintext, cipher, tag);
        var blob = new byte[NonceBytes + cipher.Length + TagBytes];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceBytes);
        Buffer.BlockCopy(cipher, 0, blob, NonceBytes, cipher.Length);
        Buffer.BlockCopy(tag, 0, blob, NonceBytes + cipher.Length, TagBytes);
        return blob;
    }

    private static byte[]? Decrypt(byte[] key, byte[] blob)
    {
        // Anything under 28 bytes cannot hold a nonce and a tag. For a 33-byte blob, the
        // ciphertext is 33 − 12 − 16 = 5 bytes.
        if (blob.Length < NonceBytes + TagBytes) return null;
        try
        {
            var nonce = new byte[NonceBytes];
            var tag = new byte[TagBytes];
            var cipher = new byte[blob.Length - NonceBytes - TagBytes];
            Buffer.BlockCopy(blob, 0, nonce, 0, NonceBytes);
            Buffer.BlockCopy(blob, NonceBytes, cipher, 0, cipher.Length);
            Buffer.BlockCopy(blob, NonceBytes + cipher.Length, tag, 0, TagBytes);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagBytes);
            // A tag mismatch, caused by a wrong key or altered bytes, throws here, and the catch
            // turns it into null.
            aes.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        catch { return null; }
    }
}
