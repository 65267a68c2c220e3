using System.Security.Cryptography;
using System.Text;

namespace ObnoTra.Services;

/// <summary>
/// Yayın dosyalarını ECDSA P-256 anahtarıyla imzalar ve uygulamaya gömülü
/// genel anahtarla (SPKI/base64) doğrular.
/// </summary>
public static class ReleaseSigning
{
    public const string PublicKeySpkiB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECzni8bVBmLz6jzs/MiVDddZ7S09XPkvnBOLn0g+VfbvsWwmPk6zBIsq3yN5oYriKgjHIDcJraDvAhxfpO9oOoQ==";

    // Create: off Windows the folder may not exist yet, and an empty answer would put the key in
    // the current directory.
    /// <summary>Özel anahtar — YALNIZ İŞBU Windows KULLANICISINA bağlı (DPAPI) olarak bu klasörde saklanır.</summary>
    public static string KeyDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "obnoTra-release");
    public static string PrivateKeyPath => Path.Combine(KeyDir, "version-sign.key");
    public static string PublicKeyPath => Path.Combine(KeyDir, "version-sign.pub");

    public static bool Verify(byte[] data, string sigB64, string spkiB64 = PublicKeySpkiB64)
    {
        // Every failure returns false instead of throwing: bad base64, an unreadable key or a
        // malformed signature.
        try
        {
            // A blank key or one starting with "__" makes every check return false before any
            // parsing is tried.
            if (string.IsNullOrWhiteSpace(spkiB64) || spkiB64.StartsWith("__"))
                return false;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiB64), out _);
            // The signature is trimmed because SignFile writes it with a trailing newline. DER
            // encoding must match what Sign produces.
            return key.VerifyData(data, Convert.FromBase64String(sigB64.Trim()), HashAlgorithmName.SHA256,
                                  DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }

    public static string Sign(byte[] data, byte[] pkcs8)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>Uygulama yeniden üretimi için İMZACI anahtarı (yalnız ECDSA P-256) üretir,
    /// varsa üzerine YAZMAZ. Üretilen genel anahtarı (SPKI/base64) döndürür.</summary>
    public static string KeyGen(bool overwrite = false)
    {
        Directory.CreateDirectory(KeyDir);
        if (File.Exists(PrivateKeyPath) && !overwrite)
            throw new InvalidOperationException("Yayın anahtarı zaten var: " + PrivateKeyPath);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        // The entropy string must match the one in SignFile, and CurrentUser scope ties the key to
        // this Windows user. Changing either makes an existing key file unreadable.
        var wrapped = ProtectedData.Protect(pkcs8, Encoding.UTF8.GetBytes("obnoTra-release-v1"),
                                            DataProtectionScope.CurrentUser);
        // The plain PKCS#8 bytes are wiped as soon as the wrapped copy exists, so only the DPAPI
        // blob reaches disk.
        CryptographicOperations.ZeroMemory(pkcs8);
        File.WriteAllBytes(PrivateKeyPath, wrapped);
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        File.WriteAllText(PublicKeyPath, spki);
        return spki;
    }

    /// <summary>Bir dosyayı İMZACI anahtarıyla imzalayıp &lt;dosya&gt;.sig yazar ve imza base64'ünü döndürür.</summary>
    public static string SignFile(string path)
    {
        var wrapped = File.ReadAllBytes(PrivateKeyPath);
        var pkcs8 = ProtectedData.Unprotect(wrapped, Encoding.UTF8.GetBytes("obnoTra-release-v1"), DataProtectionScope.CurrentUser);
        try
        {
            var sig = Sign(File.ReadAllBytes(path), pkcs8);
            File.WriteAllText(path + ".sig", sig + "\n");
            return sig;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>Geliştirici komut satırı — şu komutlar çalışır:
    /// --release-keygen, --release-sign &lt;dosya&gt;. Yalnız bu süreçte (UI akışı yok).</summary>
    public static int RunCli(string[] args)
    {
        try
        {
            // Empty args throws here, and the catch turns that into exit code 3.
            if (args[0] == "--release-keygen")
            {
                var spki = KeyGen(args.Contains("--overwrite"));
                Console.WriteLine("PUBLIC " + spki);
                Console.WriteLine("Özel anahtar (DPAPI): " + PrivateKeyPath);
                return 0;
            }
            if (args[0] == "--release-sign" && args.Length >= 2)
            {
                var sig = SignFile(args[1]);
                // Self-check uses the .pub file written by KeyGen when present, otherwise the
                // embedded key. The next line checks the embedded key separately.
                var sigOk = Verify(File.ReadAllBytes(args[1]), sig, File.Exists(PublicKeyPath) ? File.ReadAllText(PublicKeyPath).Trim() : PublicKeySpkiB64);
                var embeddedOk = Verify(File.ReadAllBytes(args[1]), sig, PublicKeySpkiB64);
                Console.WriteLine($"SIGNED {args[1]}.sig  self-check={(sigOk ? "ok" : "FAIL")}  embedded-key-check={(embeddedOk ? "ok" : "FAIL (uygulamadaki gömülü anahtar farklı!)")}");
                // Exit codes: 0 both checks pass, 2 a check fails, 1 usage, 3 exception.
                return sigOk && embeddedOk ? 0 : 2;
            }
            Console.WriteLine("kullanım: --release-keygen [--overwrite] | --release-sign <dosya>");
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("HATA: " + ex.Message);
            return 3;
        }
    }
}
