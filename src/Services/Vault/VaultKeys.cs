using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObnoTra.Services.Vault;

/// <summary>
/// The vault's keys, all derived from one 32-byte master key: AES-256-GCM sealing (nonce 12 |
/// tag 16 | ciphertext, the AAD binding each sealed object to its name), keyed ids for chunks
/// and the keyed gear table of the chunker.
/// </summary>
internal sealed class VaultKeys : IDisposable
{
    private const int NonceSize = 12, TagSize = 16;
    private readonly byte[] _master, _seal, _id;

    public ulong[] Gear { get; }

    public VaultKeys(byte[] master)
    {
        _master = (byte[])master.Clone();
        _seal = Sub("seal");
        _id = Sub("id");
        var gear = Sub("chunker");
        Gear = Chunker.KeyedGear(gear);
        CryptographicOperations.ZeroMemory(gear);
    }

    private byte[] Sub(string purpose) =>
        HKDF.Expand(HashAlgorithmName.SHA256, _master, 32, Encoding.ASCII.GetBytes("obnotra-kasa-" + purpose));

    public static byte[] NewMaster() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Seals any length of plain text under a key-encryption key.</summary>
    public static byte[] SealWith(byte[] kek, byte[] plain, string aad)
    {
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(kek, TagSize);
        gcm.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), Encoding.UTF8.GetBytes(aad));
        return output;
    }

    /// <summary>Opens what SealWith sealed; a wrong key, AAD or any changed byte gives VaultAuthException.</summary>
    public static byte[] OpenWith(byte[] kek, ReadOnlySpan<byte> sealedData, string aad)
    {
        if (sealedData.Length < NonceSize + TagSize) throw new VaultAuthException(L10n.T("Mühürlü veri eksik."));
        var plain = new byte[sealedData.Length - NonceSize - TagSize];
        try
        {
            using var gcm = new AesGcm(kek, TagSize);
            gcm.Decrypt(sealedData[..NonceSize], sealedData[(NonceSize + TagSize)..], sealedData.Slice(NonceSize, TagSize), plain, Encoding.UTF8.GetBytes(aad));
        }
        catch (CryptographicException)
        {
            throw new VaultAuthException(L10n.T("Mühür açılamadı: anahtar yanlış ya da veri değiştirilmiş."));
        }
        return plain;
    }

    public byte[] Seal(byte[] body, string aad) => SealWith(_seal, body, aad);

    public byte[] Open(ReadOnlySpan<byte> sealedData, string aad) => OpenWith(_seal, sealedData, aad);

    /// <summary>Keyed content id (64 lower-case hex): equal chunks share an id only inside this vault.</summary>
    public string Id(byte[] plain) => Convert.ToHexString(HMACSHA256.HashData(_id, plain)).ToLowerInvariant();

    public byte[] ExportMaster() => (byte[])_master.Clone();

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_master);
        CryptographicOperations.ZeroMemory(_seal);
        CryptographicOperations.ZeroMemory(_id);
    }
}

/// <summary>
/// The recovery key: 8 groups of 4 characters from an alphabet without look-alikes, and the
/// 32-byte key-encryption key derived from it (dashes, spaces and letter case do not matter).
/// </summary>
public static class RecoveryKey
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string New()
    {
        var chars = new char[32];
        for (int i = 0; i < chars.Length; i++) chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return string.Join("-", Enumerable.Range(0, 8).Select(g => new string(chars, g * 4, 4)));
    }

    public static byte[] Derive(string key)
    {
        var norm = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());
        if (norm.Length != 32 || norm.Any(c => !Alphabet.Contains(c)))
            throw new VaultAuthException(L10n.T("Anahtar biçimi geçersiz (8 grup × 4 karakter)."));
        // 160 random bits need no slow KDF; HKDF only binds the key to its purpose.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.ASCII.GetBytes(norm), 32,
            Encoding.ASCII.GetBytes("obnotra-kurtarma-v1"), Encoding.ASCII.GetBytes("kek"));
    }
}

/// <summary>A wrong password or key, or sealed data that was changed.</summary>
public class VaultAuthException : Exception { public VaultAuthException(string message) : base(message) { } }

/// <summary>
/// How the password becomes the key-encryption key; stored in config.json so every machine derives
/// the same key. PBKDF2-SHA256 as Secrets uses it: deliberately slow, so each guess at a stolen
/// config costs the attacker as much as an unlock costs us.
/// </summary>
public sealed class KdfParams
{
    public const string Pbkdf2Sha256 = "pbkdf2-sha256";
    public string Algorithm { get; set; } = Pbkdf2Sha256;
    public string Salt { get; set; } = "";   // base64, 16 random bytes
    public int Iterations { get; set; } = Secrets.Pbkdf2Iterations;

    public static KdfParams New() => new() { Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };

    /// <summary>The 32-byte key-encryption key. Unusable parameters count as a failed unlock
    /// (VaultAuthException), so OpenCoreAsync moves on to the next key record.</summary>
    public byte[] Derive(string password)
    {
        byte[] salt;
        try { salt = Convert.FromBase64String(Salt); }
        catch (FormatException) { salt = []; }
        if (Algorithm != Pbkdf2Sha256 || salt.Length < 16 || Iterations < 1)
            throw new VaultAuthException(L10n.T("Kasa kaydındaki anahtar türetme ayarları bu sürümle açılamıyor."));
        var pw = Encoding.UTF8.GetBytes(password);
        try { return Rfc2898DeriveBytes.Pbkdf2(pw, salt, Iterations, HashAlgorithmName.SHA256, 32); }
        finally { CryptographicOperations.ZeroMemory(pw); }
    }
}

/// <summary>
/// Sealed JSON documents (index, snapshot, lock): a marker byte (0 stored, 1 zlib, as in blobs),
/// then the JSON, sealed with the document's name as AAD so a file cannot be swapped for another.
/// </summary>
internal static class SealedJson
{
    public static byte[] Seal<T>(VaultKeys keys, T doc, string aad)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(doc);
        using var o = new MemoryStream(json.Length / 4 + 16);
        o.WriteByte(1);
        using (var z = new ZLibStream(o, CompressionLevel.Fastest, leaveOpen: true)) z.Write(json);
        return keys.Seal(o.ToArray(), aad);
    }

    /// <summary>Opens and parses; more than <paramref name="maxPlain"/> bytes of JSON (a
    /// decompression bomb) gives InvalidDataException, a wrong key or changed byte
    /// VaultAuthException, bad JSON JsonException.</summary>
    public static T Open<T>(VaultKeys keys, byte[] data, string aad, long maxPlain)
    {
        var body = keys.Open(data, aad);
        if (body.Length == 0) throw new InvalidDataException(L10n.T("Boş belge."));
        using var json = new MemoryStream();
        if (body[0] == 0) json.Write(body, 1, body.Length - 1);
        else if (body[0] == 1)
        {
            using var z = new ZLibStream(new MemoryStream(body, 1, body.Length - 1), CompressionMode.Decompress);
            var buf = new byte[1 << 16];
            int n;
            while ((n = z.Read(buf)) > 0)
            {
                json.Write(buf, 0, n);
                if (json.Length > maxPlain) throw new InvalidDataException(L10n.T("Belge beklenenden büyük."));
            }
        }
        else throw new InvalidDataException(L10n.T("Bilinmeyen belge biçimi."));
        if (json.Length > maxPlain) throw new InvalidDataException(L10n.T("Belge beklenenden büyük."));
        json.Position = 0;
        return JsonSerializer.Deserialize<T>(json) ?? throw new JsonException(L10n.T("Boş belge."));
    }
}
