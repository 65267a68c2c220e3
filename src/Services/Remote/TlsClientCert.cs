/*
 * Loads the client TLS certificate from a PKCS#12 file. It uses the site's own file, or, when the
 * site names none, the global file from settings if that file exists on disk.
 */
using System.Security.Cryptography.X509Certificates;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>İstemci TLS sertifikası yükleme. Sitenin kendi sertifikası yoksa ve küresel
/// sertifika dosyası varsa küresel sertifika kullanılır.</summary>
public static class TlsClientCert
{
    public static X509Certificate2? Load(Site site)
    {
        var file = site.ClientCertFile;
        var protectedPw = site.ClientCertPasswordProtected;
        var g = App.Settings;
        // The global password is taken together with the global file, so a site password is never
        // paired with the global certificate.
        if (string.IsNullOrWhiteSpace(file) && g is not null && !string.IsNullOrWhiteSpace(g.GlobalClientCertFile) && System.IO.File.Exists(g.GlobalClientCertFile))
        {
            file = g.GlobalClientCertFile;
            protectedPw = g.GlobalClientCertPasswordProtected;
        }
        // Null means no certificate is offered: the site has no file and no usable global file.
        if (string.IsNullOrWhiteSpace(file)) return null;
        // A null result from Secrets.Unprotect becomes an empty password.
        var pw = Secrets.Unprotect(protectedPw) ?? "";
        return X509CertificateLoader.LoadPkcs12FromFile(file, pw, X509KeyStorageFlags.UserKeySet);
    }
}
