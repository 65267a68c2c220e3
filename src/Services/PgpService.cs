using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace ObnoTra.Services;

/// <summary>
/// OpenPGP dosya şifreleme (alıcının genel anahtarıyla) ve çözme (özel anahtar ve parolasıyla),
/// GnuPG ile uyumlu biçimde. PgpWindow ve betiklerdeki pgp-encrypt / pgp-decrypt kullanır.
/// </summary>
public static class PgpService
{
    /// <summary>Genel anahtar dosyasının özeti; şifrelemeye uygun anahtar yoksa hata.</summary>
    public static string DescribePublicKey(string path)
    {
        var ring = PgpKeyRing.ReadPublic(path)
            ?? throw new PgpException(L10n.T("Bu dosyada genel anahtar yok (özel anahtar mı seçildi?)."));
        var enc = EncryptionKey(ring)
            ?? throw new PgpException(L10n.T("Bu genel anahtar şifrelemeye uygun değil."));
        return Describe(ring.GetPublicKey(), enc);
    }

    /// <summary>Özel anahtar dosyasının özeti; dosyada özel anahtar yoksa hata.</summary>
    public static string DescribeSecretKey(string path)
    {
        var ring = PgpKeyRing.ReadSecret(path)
            ?? throw new PgpException(L10n.T("Bu dosyada özel anahtar yok (genel anahtar mı seçildi?)."));
        return Describe(ring.GetPublicKey(), ring.GetSecretKeys().Select(k => k.PublicKey).FirstOrDefault(k => !k.IsMasterKey && k.IsEncryptionKey) ?? ring.GetPublicKey());
    }

    private static string Describe(PgpPublicKey master, PgpPublicKey enc)
    {
        var user = master.GetUserIds().FirstOrDefault() ?? "?";
        var expiry = master.GetValidSeconds() > 0 ? master.CreationTime.AddSeconds(master.GetValidSeconds()) : (DateTime?)null;
        return string.Format(L10n.T("{0} · {1} {2} bit · {3:X16}"), user, enc.Algorithm, enc.BitStrength, enc.KeyId)
               + (expiry is { } e ? " · " + string.Format(L10n.T("son geçerlilik {0:yyyy-MM-dd}"), e) : "");
    }

    /// <summary>
    /// Encryption subkeys win over a master key that can also encrypt, as GnuPG chooses. Revoked
    /// and expired keys are passed over.
    /// </summary>
    internal static PgpPublicKey? EncryptionKey(PgpPublicKeyRing ring)
    {
        var keys = ring.GetPublicKeys().Where(k => k.IsEncryptionKey && !k.IsRevoked() && !Expired(k)).ToList();
        return keys.FirstOrDefault(k => !k.IsMasterKey) ?? keys.FirstOrDefault();
    }

    private static bool Expired(PgpPublicKey k)
        => k.GetValidSeconds() > 0 && k.CreationTime.AddSeconds(k.GetValidSeconds()) < DateTime.UtcNow;

    /// <summary>
    /// Dosyayı şifreler. <paramref name="asciiArmor"/> metin (.asc) çıktı verir;
    /// <paramref name="integrity"/> değişikliğe karşı bütünlük paketi (MDC) ekler.
    /// </summary>
    public static void Encrypt(string input, string output, string publicKeyFile, bool asciiArmor, bool integrity)
    {
        var ring = PgpKeyRing.ReadPublic(publicKeyFile)
            ?? throw new PgpException(L10n.T("Bu dosyada genel anahtar yok (özel anahtar mı seçildi?)."));
        var key = EncryptionKey(ring) ?? throw new PgpException(L10n.T("Bu genel anahtar şifrelemeye uygun değil."));
        WriteVia(output, o =>
        {
            Stream target = asciiArmor ? new ArmoredOutputStream(o) : o;
            var gen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, integrity, new SecureRandom());
            gen.AddMethod(key);
            using (var encOut = gen.Open(target, new byte[1 << 16]))
            using (var zipOut = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(encOut))
            using (var litOut = new PgpLiteralDataGenerator().Open(zipOut, PgpLiteralData.Binary, Path.GetFileName(input),
                       File.GetLastWriteTimeUtc(input), new byte[1 << 16]))
            using (var src = File.OpenRead(input))
                src.CopyTo(litOut);
            // The armor trailer is written on dispose; the file stream itself is closed by WriteVia.
            if (asciiArmor) target.Dispose();
        });
    }

    /// <summary>
    /// Dosyayı çözer. <paramref name="requireIntegrity"/> true ise bütünlük paketi olmayan veri
    /// reddedilir. Bütünlük denetimi geçmeden çıktı dosyası oluşmaz.
    /// </summary>
    public static void Decrypt(string input, string output, string secretKeyFile, string passphrase, bool requireIntegrity)
    {
        var ring = PgpKeyRing.ReadSecret(secretKeyFile)
            ?? throw new PgpException(L10n.T("Bu dosyada özel anahtar yok (genel anahtar mı seçildi?)."));
        using var inFile = File.OpenRead(input);
        var list = FirstOf<PgpEncryptedDataList>(new PgpObjectFactory(PgpUtilities.GetDecoderStream(inFile)))
            ?? throw new PgpException(L10n.T("Dosya OpenPGP ile şifrelenmiş veri içermiyor."));
        PgpPublicKeyEncryptedData? data = null;
        PgpSecretKey? secret = null;
        foreach (var d in list.GetEncryptedDataObjects().OfType<PgpPublicKeyEncryptedData>())
            if (ring.GetSecretKey(d.KeyId) is { } s) { data = d; secret = s; break; }
        if (data == null || secret == null)
            throw new PgpException(L10n.T("Dosya bu özel anahtar için şifrelenmemiş."));
        if (requireIntegrity && !data.IsIntegrityProtected())
            throw new PgpException(L10n.T("Dosyada bütünlük paketi (MDC) yok; değiştirilmiş olabileceği için çözülmedi."));
        PgpPrivateKey priv;
        try { priv = secret.ExtractPrivateKeyRaw(Encoding.UTF8.GetBytes(passphrase)); }
        catch (PgpException) { throw new PgpException(L10n.T("Anahtar parolası yanlış.")); }

        WriteVia(output, o =>
        {
            using var clear = data.GetDataStream(priv);
            var f = new PgpObjectFactory(clear);
            var obj = f.NextPgpObject();
            if (obj is PgpCompressedData cd) { f = new PgpObjectFactory(cd.GetDataStream()); obj = f.NextPgpObject(); }
            // A signed file carries its signature list ahead of the literal data.
            while (obj != null && obj is not PgpLiteralData) obj = f.NextPgpObject();
            if (obj is not PgpLiteralData lit) throw new PgpException(L10n.T("Şifreli veride dosya içeriği bulunamadı."));
            using (var s = lit.GetInputStream()) s.CopyTo(o);
            if (data.IsIntegrityProtected() && !data.Verify())
                throw new PgpException(L10n.T("Bütünlük denetimi başarısız: dosya değiştirilmiş."));
        });
    }

    private static T? FirstOf<T>(PgpObjectFactory f) where T : PgpObject
    {
        for (var o = f.NextPgpObject(); o != null; o = f.NextPgpObject())
            if (o is T t) return t;
        return null;
    }

    /// <summary>
    /// Writes to a temporary file beside the output and moves it into place only when the whole
    /// job succeeded, so a wrong key or a failed integrity check never leaves a partial file.
    /// </summary>
    private static void WriteVia(string output, Action<Stream> write)
    {
        var tmp = output + ".obnotra-tmp";
        try
        {
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                write(o);
            File.Move(tmp, output, overwrite: true);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
