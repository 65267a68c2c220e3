using System.Security.Cryptography;
using System.Text;

namespace ObnoTra.Services;

/// <summary>
/// Secret storage. Two modes, told apart by a prefix on the stored value:
///
///   • DPAPI (CurrentUser) — the default, without a master password. Only this
///     user on this machine can read it.
///   • AES-256-GCM under a key derived from the master password with
///     PBKDF2-SHA256 — values carry the "mp1:" prefix and stay unreadable
///     until the master password is entered again.
/// </summary>
public static class Secrets
{
    /// <summary>
    /// Part of every DPAPI seal; values stored under other entropy will not unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obnoTra-v1");

    // Stored form: prefix + base64(nonce[12] | tag[16] | cipher).
    // Every seal gets a fresh random nonce.
    private const string MpPrefix = "mp1:";

    private static byte[]? _key;

    /// <summary>
    /// A fresh random salt on every call gives a new key, so values sealed under an earlier key
    /// cannot be opened with this one. The caller keeps the salt and verifier for Unlock.
    /// </summary>
    public static (string saltB64, string verifierB64) SetMaster(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException(L10n.T("Ana parola boş olamaz."));
        var salt = RandomNumberGenerator.GetBytes(16);
        var (key, verifier) = Derive(password, salt);
        SwapKey(key);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(verifier));
    }

    public static bool Unlock(string password, string saltB64, string verifierB64)
    {
        try
        {
            var salt = Convert.FromBase64String(saltB64);
            // The full PBKDF2 cost is paid on every attempt, right or wrong, and the compare takes
            // the same time wherever the bytes differ.
            var (key, verifier) = Derive(password, salt);
            if (!CryptographicOperations.FixedTimeEquals(verifier, Convert.FromBase64String(verifierB64)))
            {
                CryptographicOperations.ZeroMemory(key);
                return false;
            }
            SwapKey(key);
            return true;
        }
        catch { return false; }
    }

    public static void Lock()
    {
        // Once the key is cleared, Protect seals with DPAPI again and "mp1:" values read back as
        // null.
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }

    public static bool MasterActive => _key is not null;

    /// <summary>Ana parola modu açık ama henüz açılmamış.</summary>
    public static bool MasterLocked =>
        App.Settings.MasterPasswordEnabled && _key is null;

    public static string? Protect(string? plain)
    {
        // Null or empty input is stored as null, so an empty secret is never sealed.
        if (string.IsNullOrEmpty(plain)) return null;
        if (_key is not null)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var clear = Encoding.UTF8.GetBytes(plain);
            var cipher = new byte[clear.Length];
            var tag = new byte[16];
            using var g = new AesGcm(_key, 16);
            g.Encrypt(nonce, clear, cipher, tag);
            // Ciphertext is as long as the plaintext: a 5-byte value becomes 12+16+5 = 33 bytes,
            // 44 base64 characters plus the prefix.
            return MpPrefix + Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }
        return Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>null = locked or unreadable.</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            // Master-encrypted: never fall through to DPAPI.
            if (stored.StartsWith(MpPrefix, StringComparison.Ordinal))
            {
                if (_key is null) return null;
                var b = Convert.FromBase64String(stored[MpPrefix.Length..]);
                // Fewer than 28 bytes cannot hold a nonce and tag. Exactly 28 is an empty
                // plaintext.
                if (b.Length < 12 + 16) return null;
                var nonce = b[..12];
                var tag = b[12..28];
                var body = b[28..];
                var clear = new byte[body.Length];
                using var g = new AesGcm(_key, 16);
                // A tag mismatch from a wrong key or altered bytes throws here, and the catch
                // below turns it into null.
                g.Decrypt(nonce, body, tag, clear);
                return Encoding.UTF8.GetString(clear);
            }
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public static bool IsMasterEncrypted(string? stored)
        => stored is not null && stored.StartsWith(MpPrefix, StringComparison.Ordinal);

    /// <summary>PBKDF2-SHA256, 600,000 rounds, 64 bytes of output: the first 32
    /// are the key that seals everything, the last 32 the verifier that
    /// <see cref="Unlock"/> compares.</summary>
    public const int Pbkdf2Iterations = 600_000;

    private static (byte[] key, byte[] verifier) Derive(string password, byte[] salt)
    {
        var pw = Encoding.UTF8.GetBytes(password);
        byte[]? okm = null;
        try
        {
            okm = Rfc2898DeriveBytes.Pbkdf2(pw, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 64);
            // The ranges are copies, so the caller's key and verifier survive the zeroing of okm
            // in the finally.
            return (okm[..32], okm[32..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pw);
            if (okm is not null) CryptographicOperations.ZeroMemory(okm);
        }
    }

    private static void SwapKey(byte[] newKey) => _key = newKey;
}
