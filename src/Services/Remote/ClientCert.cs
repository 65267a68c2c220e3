using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObnoTra.Services.Remote;

/// <summary>
/// FTPS/HTTPS istemci kimliği için kendinden imzalı sertifika üretir: parolalı .pfx (siteye ya da
/// genel ayara bağlanır, <see cref="TlsClientCert"/> okur) ve sunucu yöneticisine verilecek .cer.
/// </summary>
public static class ClientCert
{
    /// <summary>Üretilen iki dosyanın yolları; aynı adlı dosyaların üzerine yazılmaz.</summary>
    public static (string Pfx, string Cer) Create(string commonName, string password, string dir, int years)
    {
        var cn = (commonName ?? "").Trim();
        if (cn.Length == 0) throw new ArgumentException(L10n.T("Sertifika adı (CN) boş olamaz."));
        // TlsClientCert opens the file with the stored password; an empty one would leave the
        // private key readable by anyone who gets the file.
        if (string.IsNullOrEmpty(password)) throw new ArgumentException(L10n.T("Sertifika parolası boş olamaz."));
        if (string.IsNullOrWhiteSpace(dir)) throw new ArgumentException(L10n.T("Sertifika klasörü seçilmedi."));
        if (years is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(years));
        Directory.CreateDirectory(dir);

        using var rsa = RSA.Create(3072);
        var req = new CertificateRequest(new X500DistinguishedName("CN=" + cn.Replace(",", "\\,").Replace("+", "\\+")),
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // Client authentication only: the certificate cannot pass as a server certificate.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var cert = req.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(years));

        var stem = Path.Combine(dir, SafeName(cn));
        var (pfx, cer) = (stem + ".pfx", stem + ".cer");
        for (int k = 1; File.Exists(pfx) || File.Exists(cer); k++) (pfx, cer) = ($"{stem} ({k}).pfx", $"{stem} ({k}).cer");
        File.WriteAllBytes(pfx, cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password));
        File.WriteAllText(cer, cert.ExportCertificatePem());
        return (pfx, cer);
    }

    private static string SafeName(string cn)
    {
        var s = string.Concat(cn.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : ch));
        return s.Trim('.', ' ') is { Length: > 0 } t ? t : "istemci";
    }
}
