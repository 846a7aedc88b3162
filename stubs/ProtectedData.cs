/*
 * Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows.
 * It is compiled into the tests off Windows so that PasswordVault runs unchanged. Data is sealed
 * with AES-GCM under a random key kept per user in a file in the user's profile, so data sealed
 * under another user's (or another profile's) key fails to unprotect, as it does with DPAPI.
 * Entropy and scope are accepted and not used.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-stand-in.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var blob = new byte[NonceBytes + userData.Length + TagBytes];
        using var aes = new AesGcm(UserKey(), TagBytes);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceBytes, userData.Length), blob.AsSpan(NonceBytes + userData.Length));
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(UserKey(), TagBytes);
        // A blob sealed under another key fails its tag check with a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes, plain.Length),
            encryptedData.AsSpan(NonceBytes + plain.Length), plain);
        return plain;
    }

    private static byte[] UserKey()
    {
        var file = KeyFile;
        if (File.Exists(file)) return File.ReadAllBytes(file);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(file, key);
        return key;
    }
}
