/*
 * Keeps OpenPGP keys as armored files in a data-folder subdirectory and reads them back as display
 * entries. Generate and Import both write through Write, which always armors, then re-read the new
 * file through Read so the returned Entry reflects what is on disk. Read decides a file's kind
 * from its content, trying the secret-ring parser before the public one. File names join a
 * sanitized user name with the 16-digit hex key ID.
 */
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace ObnoTra.Services;

/// <summary>
/// Programın OpenPGP anahtarlığı: veri klasöründeki "pgp" altında, anahtar başına bir zırhlı
/// (.asc) dosya. Genel anahtarlar *.pub.asc, özel anahtarlar *.sec.asc adını taşır; PgpWindow
/// ilk genel ve ilk özel anahtarı alanlara önerir.
/// </summary>
public static class PgpKeyRing
{
    private const string PubExt = ".pub.asc", SecExt = ".sec.asc";

    /// <summary>Anahtarlıktaki bir anahtar dosyası.</summary>
    public sealed record Entry(string File, bool IsSecret, string UserId, string KeyId)
    {
        /// <summary>Dosya adı (klasörsüz).</summary>
        public string Name => Path.GetFileName(File);
        /// <summary>"genel" ya da "özel".</summary>
        public string Kind => IsSecret ? L10n.T("özel") : L10n.T("genel");
        public override string ToString() => $"{UserId} · {Kind} · {KeyId}";
    }

    public static string Dir
    {
        get
        {
            // Created on every access so callers can enumerate or write without checking;
            // CreateDirectory does nothing when the folder exists.
            var d = Path.Combine(AppPaths.DataDir, "pgp");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Okunabilen anahtarlar, önce kimliğe sonra türe göre; bozuk dosyalar atlanır.</summary>
    public static List<Entry> List()
    {
        var list = new List<Entry>();
        foreach (var f in Directory.EnumerateFiles(Dir, "*.asc"))
        {
            // Files holding neither ring yield null and are left out; only I/O, PGP and argument
            // errors are swallowed, others propagate.
            try { if (Read(f) is { } e) list.Add(e); }
            catch (Exception ex) when (ex is IOException or PgpException or ArgumentException) { }
        }
        // Within one user ID, false sorts before true, so a public key lists ahead of its secret
        // counterpart.
        return list.OrderBy(e => e.UserId, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.IsSecret).ToList();
    }

    /// <summary>
    /// RSA ana anahtar (imza/onay) ve şifreleme alt anahtarı üretir; özel anahtar parolayla
    /// (AES-256) korunur. İki dosya anahtarlığa yazılır.
    /// </summary>
    public static (Entry Public, Entry Secret) Generate(string name, string email, string passphrase, int bits = 3072)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(L10n.T("Ad boş olamaz."));
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException(L10n.T("Passphrase boş olamaz."));
        var id = string.IsNullOrWhiteSpace(email) ? name.Trim() : $"{name.Trim()} <{email.Trim()}>";
        var random = new SecureRandom();
        var gen = new RsaKeyPairGenerator();
        // Public exponent 65537, the requested modulus size and prime-test certainty 80; master
        // and subkey both come from this generator.
        gen.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), random, bits, 80));
        var now = DateTime.UtcNow;
        var master = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, gen.GenerateKeyPair(), now);
        var sub = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, gen.GenerateKeyPair(), now);

        var signed = new PgpSignatureSubpacketGenerator();
        // The master certifies and signs; only the subkey below is flagged for encryption, which
        // PgpService.EncryptionKey prefers.
        signed.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign);
        signed.SetPreferredSymmetricAlgorithms(false, [(int)SymmetricKeyAlgorithmTag.Aes256, (int)SymmetricKeyAlgorithmTag.Aes128]);
        signed.SetPreferredHashAlgorithms(false, [(int)HashAlgorithmTag.Sha256, (int)HashAlgorithmTag.Sha512]);
        signed.SetFeature(false, Org.BouncyCastle.Bcpg.Sig.Features.FEATURE_MODIFICATION_DETECTION);
        var encrypting = new PgpSignatureSubpacketGenerator();
        encrypting.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);

        // The passphrase is taken as UTF-8 bytes, as GnuPG does, so the key opens there too.
        var ringGen = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, master, id,
            SymmetricKeyAlgorithmTag.Aes256, HashAlgorithmTag.Sha256, Encoding.UTF8.GetBytes(passphrase), true,
            signed.Generate(), null, random);
        ringGen.AddSubKey(sub, encrypting.Generate(), null);

        // Name "Ali Veli" with key ID 0x1A2B gives the stem "Ali_Veli-0000000000001A2B".
        var stem = Path.Combine(Dir, SafeName(name) + "-" + KeyHex(master.KeyId));
        var pub = Write(stem + PubExt, ringGen.GeneratePublicKeyRing().GetEncoded());
        var sec = Write(stem + SecExt, ringGen.GenerateSecretKeyRing().GetEncoded());
        return (Read(pub)!, Read(sec)!);
    }

    /// <summary>Bir anahtar dosyasını (zırhlı ya da ikili) anahtarlığa kopyalar.</summary>
    public static Entry Import(string path)
    {
        var e = Read(path) ?? throw new PgpException(L10n.T("Dosyada OpenPGP anahtarı bulunamadı."));
        // The ring is re-encoded from the parsed object, so a binary source is stored armored like
        // every other key file.
        byte[] body = e.IsSecret ? ReadSecret(path)!.GetEncoded() : ReadPublic(path)!.GetEncoded();
        var user = e.UserId.Split('<')[0].Trim();
        var target = Path.Combine(Dir, SafeName(user.Length > 0 ? user : "anahtar") + "-" + e.KeyId + (e.IsSecret ? SecExt : PubExt));
        return Read(Write(target, body))!;
    }

    /// <summary>Anahtarı zırhlı olarak verilen yola yazar.</summary>
    public static void Export(Entry e, string path) => File.Copy(e.File, path, overwrite: true);

    /// <summary>
    /// Removes only this entry's file; the other half of a generated pair stays.
    /// </summary>
    public static void Delete(Entry e) => File.Delete(e.File);

    /// <summary>Dosyadaki ilk genel anahtar halkası; dosya özel anahtar taşıyorsa null.</summary>
    internal static PgpPublicKeyRing? ReadPublic(string path)
    {
        // A file holding only a secret ring yields no PgpPublicKeyRing, so the result is null.
        using var s = PgpUtilities.GetDecoderStream(File.OpenRead(path));
        return new PgpObjectFactory(s).AllPgpObjects().OfType<PgpPublicKeyRing>().FirstOrDefault();
    }

    /// <summary>Dosyadaki ilk özel anahtar halkası; yoksa null.</summary>
    internal static PgpSecretKeyRing? ReadSecret(string path)
    {
        using var s = PgpUtilities.GetDecoderStream(File.OpenRead(path));
        return new PgpObjectFactory(s).AllPgpObjects().OfType<PgpSecretKeyRing>().FirstOrDefault();
    }

    private static Entry? Read(string path)
    {
        // The user ID falls back to "?" when the master key has none.
        if (ReadSecret(path) is { } sec)
            return new Entry(path, true, sec.GetPublicKey().GetUserIds().FirstOrDefault() ?? "?", KeyHex(sec.GetPublicKey().KeyId));
        if (ReadPublic(path) is { } pub)
            return new Entry(path, false, pub.GetPublicKey().GetUserIds().FirstOrDefault() ?? "?", KeyHex(pub.GetPublicKey().KeyId));
        return null;
    }

    private static string Write(string path, byte[] encoded)
    {
        // Disposal runs in reverse, so the armored stream writes its trailer before the file
        // closes; FileMode.Create replaces a same-named file.
        using (var f = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var a = new ArmoredOutputStream(f))
            a.Write(encoded, 0, encoded.Length);
        return path;
    }

    /// <summary>
    /// Always 16 uppercase digits, zero-padded; a negative ID prints its two's-complement bits, so
    /// -1 gives FFFFFFFFFFFFFFFF.
    /// </summary>
    private static string KeyHex(long keyId) => keyId.ToString("X16");

    private static string SafeName(string s)
    {
        // Letters and digits (non-ASCII too), '-', '_' and '.' survive; anything else becomes '_'.
        var t = string.Concat(s.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.' ? ch : '_'));
        // Outer dots are stripped; a name that is empty or only dots falls back to "anahtar".
        return t.Trim('.') is { Length: > 0 } r ? r : "anahtar";
    }
}
