/*
 * Stores SSH private keys on disk in one of two forms: as plain files, or as a header line
 * followed by a payload from Secrets.Protect. It opens either form as an SSH.NET PrivateKeyFile.
 * Open checks for the header with IsEncrypted and decrypts through Secrets.Unprotect when the
 * header is present. It can also attach an OpenSSH certificate that ReadCertificate has validated,
 * and WithCert turns the library's certificate errors into SshCertificateException. EncryptInPlace
 * and Rewrap replace the file through a ".tmp" copy, while WriteEncrypted refuses to overwrite an
 * existing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Renci.SshNet;

namespace ObnoTra.Services;

/// <summary>
/// Secrets ile şifrelenmiş SSH anahtar dosyaları.
///  - Disk: "galnozo-enc:v1\n<şifreli içerik>\n"
/// </summary>
public static class KeyFiles
{
    public const string Header = "galnozo-enc:v1";

    /// <summary>
    /// Only the first Header.Length bytes are read and compared as ASCII, so the whole file is
    /// never loaded; any I/O error gives false instead of throwing.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var bytes = new byte[Header.Length];
            int n = fs.Read(bytes, 0, bytes.Length);
            // A file shorter than the header cannot be encrypted, so with the 14-character header
            // a 10-byte file gives false.
            if (n != bytes.Length) return false;
            return Encoding.ASCII.GetString(bytes) == Header;
        }
        catch { return false; }
    }

    /// <summary>Sertifika (id_…-cert.pub) yolu; PrivateKeyFile kurucularına geçirilir.</summary>
    public static PrivateKeyFile Open(string path, string? passphrase = null, string? certPath = null)
    {
        // The certificate is read before the key, so a missing, oversized or wrong certificate
        // file fails before the key is opened; the stream is disposed when Open returns.
        using var certStream = ReadCertificate(certPath);
        if (!IsEncrypted(path))
        {
            if (certStream == null)
                return string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(path) : new PrivateKeyFile(path, passphrase);
            using var fs = File.OpenRead(path);
            // An empty passphrase is passed as null, the same as having no passphrase.
            return WithCert(() => new PrivateKeyFile(fs, string.IsNullOrEmpty(passphrase) ? null : passphrase, certStream));
        }
        var text = File.ReadAllText(path);
        // Cutting off the header and trimming also removes the newline written after it, which
        // leaves only the payload.
        var payload = text.Substring(Header.Length).Trim();
        // When Unprotect returns null, the exception message names the file path.
        var pem = Secrets.Unprotect(payload) ?? throw new InvalidOperationException(L10n.T("Şifreli anahtar dosyası çözülemedi (ana parola kilitli ya da anahtar bu makinede/ kullanıcıda şifrelenmemiş): ") + path);
        var bytes = Encoding.UTF8.GetBytes(pem);
        // The decrypted UTF-8 bytes are zeroed in the finally block, whether parsing succeeds or
        // throws.
        try
        {
            using var ms = new MemoryStream(bytes);
            if (certStream != null)
                return WithCert(() => new PrivateKeyFile(ms, string.IsNullOrEmpty(passphrase) ? null : passphrase, certStream));
            return string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(ms) : new PrivateKeyFile(ms, passphrase);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static MemoryStream? ReadCertificate(string? certPath)
    {
        // A blank path means no certificate, and the method returns null.
        if (string.IsNullOrWhiteSpace(certPath)) return null;
        // Its own certificate exceptions are rethrown unchanged, and any other failure is wrapped
        // with the original as the inner exception.
        try
        {
            var fi = new FileInfo(certPath);
            if (!fi.Exists) throw new Services.Remote.SshCertificateException(L10n.T("SSH sertifika dosyası bulunamadı: ") + certPath, null);
            if (fi.Length > Services.Remote.SshHostCa.MaxCertFileBytes) throw new Services.Remote.SshCertificateException(L10n.T("SSH sertifika dosyası çok büyük: ") + certPath, null);
            var bytes = File.ReadAllBytes(certPath);
            var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 200)).TrimStart();
            if (!head.Split(new[] { ' ', '\t', '\r', '\n' }, 2)[0].EndsWith("-cert-v01@openssh.com", StringComparison.Ordinal))
                throw new Services.Remote.SshCertificateException(L10n.T("Dosya bir OpenSSH sertifikası değil (id_…-cert.pub bekleniyor): ") + certPath, null);
            return new MemoryStream(bytes);
        }
        catch (Services.Remote.SshCertificateException) { throw; }
        catch (Exception ex) { throw new Services.Remote.SshCertificateException(L10n.T("SSH sertifika dosyası okunamadı: ") + certPath, ex); }
    }

    private static PrivateKeyFile WithCert(Func<PrivateKeyFile> open)
    {
        // Only exceptions whose message mentions a certificate are translated; any other exception
        // propagates unchanged.
        try { return open(); }
        catch (ArgumentException ex) when (ex.Message.Contains("certif", StringComparison.OrdinalIgnoreCase))
        { throw new Services.Remote.SshCertificateException(L10n.T("SSH sertifikası bu anahtara ait değil (sertifikadaki genel anahtar farklı)."), ex); }
        catch (Renci.SshNet.Common.SshException ex) when (ex.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        { throw new Services.Remote.SshCertificateException(L10n.T("SSH sertifika dosyası bozuk."), ex); }
    }

    public static bool EncryptInPlace(string path)
    {
        // It returns false and leaves the file untouched when the file is missing, already has the
        // header, or the master passphrase is locked.
        if (!File.Exists(path) || IsEncrypted(path)) return false;
        if (Secrets.MasterLocked) return false;
        var text = File.ReadAllText(path);
        var payload = Secrets.Protect(text) ?? throw new InvalidOperationException(L10n.T("anahtar şifrelenemedi"));
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Header + "\n" + payload + "\n");
        // The original is replaced only after the full new content has been written to the .tmp
        // file; an existing .tmp file is overwritten.
        File.Move(tmp, path, true);
        return true;
    }

    /// <summary>Verilen düz metni şifreleyip dosyanın yerine yazar.</summary>
    public static void Rewrap(string path, string plain)
    {
        // Unlike EncryptInPlace, this method does not check MasterLocked; it throws only when
        // Protect returns null.
        var payload = Secrets.Protect(plain) ?? throw new InvalidOperationException(L10n.T("anahtar şifrelenemedi"));
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Header + "\n" + payload + "\n");
        File.Move(tmp, path, true);
    }

    /// <summary>Dosyadaki şifreli içeriğin ana parolayla şifrelenip şifrelenmediğini çözmeden kontrol eder.</summary>
    public static bool IsMasterEncryptedFile(string path)
    {
        // The payload is taken from the second line, where the write methods put it, and is
        // checked without being decrypted; any error gives false.
        try { return IsEncrypted(path) && Services.Secrets.IsMasterEncrypted(File.ReadLines(path).Skip(1).FirstOrDefault()); }
        catch { return false; }
    }

    public static void WriteEncrypted(string path, string plain)
    {
        if (Secrets.MasterLocked) throw new InvalidOperationException(L10n.T("Ana parola kilitli — önce kilidi açın."));
        var payload = Secrets.Protect(plain) ?? throw new InvalidOperationException(L10n.T("anahtar şifrelenemedi"));
        // FileMode.CreateNew throws IOException when the path already exists.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); // mevcut dosyayı EZME
        using var w = new StreamWriter(fs);
        w.Write(Header + "\n" + payload + "\n");
    }

    /// <summary>Çözülmüş hali (özel anahtar içeriği) düz metin olarak döner.</summary>
    public static string ReadPlain(string path)
    {
        // Plain files are returned unchanged, so callers get the key text for both forms.
        if (!IsEncrypted(path)) return File.ReadAllText(path);
        var payload = File.ReadAllText(path).Substring(Header.Length).Trim();
        return Secrets.Unprotect(payload) ?? throw new InvalidOperationException(L10n.T("çözülemedi"));
    }
}
