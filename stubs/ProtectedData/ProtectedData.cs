// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on the Linux target:
// the real package throws off Windows. A random 32-byte per-user key lives in a 0600 file and
// each blob is sealed with AES-GCM (nonce | tag | ciphertext), the entropy bound in as AAD.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Blob too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static readonly object Gate = new();

    // OBNOTRA_DPAPI_KEY points tests at their own key file; the default is per user.
    private static byte[] Key()
    {
        var path = Environment.GetEnvironmentVariable("OBNOTRA_DPAPI_KEY") is { Length: > 0 } p ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "obnotra", "dpapi.key");
        lock (Gate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new FileStream(path, new FileStreamOptions
                   { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                fs.Write(key);
            return key;
        }
    }
}
