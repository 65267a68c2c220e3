/*
 * Holds the site-setup wizard's logic. Index-keyed preset tables supply endpoint, region and path
 * style for cloud storage, and start path, lock cycle and hint for WebDAV; an unknown index gets
 * empty or default values. Fields decides which inputs and labels each protocol shows. Validate
 * checks the typed form and returns a message from L10n.T, or null if the form is fine. Build
 * turns the same inputs into a Site that holds no password, and TestAsync connects once with that
 * Site and a password to list the start directory. Square-bracketed preset parts are placeholders,
 * and Validate rejects them where they must be replaced.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>Sihirbaz yardımcıları — saf mantık (test edilebilir, arayüzden bağımsız).</summary>
public sealed class WizardModel
{
    /// <summary>Seçilen bulut sağlayıcısının ön ayarı: (uç nokta, bölge, yol stili). [köşeli] yer tutucu havuzdur.</summary>
    public static (string Host, string Region, bool PathStyle) S3Preset(int index) => index switch
    {
        0 => ("s3.[bölge].amazonaws.com", "[bölge]", false),
        1 => ("s3.[bölge].wasabisys.com", "[bölge]", false),
        2 => ("s3.[bölge].backblazeb2.com", "[bölge]", false),
        3 => ("[hesap-kimliği].r2.cloudflarestorage.com", "auto", false),
        4 => ("[bölge].digitaloceanspaces.com", "us-east-1", false),
        5 => ("", "us-east-1", true),
        6 => ("storage.googleapis.com", "auto", false),
        7 => ("[ad-alanı].compat.objectstorage.[bölge].oraclecloud.com", "[bölge]", true),
        _ => ("", "us-east-1", false),
    };

    /// <summary>Form doğrulaması; sorun varsa mesaj, yoksa null.</summary>
    public static string? Validate(string host, string port, string user, Protocol p,
        string? s3Region = null, string? remotePath = null)
    {
        // The host is trimmed first, so whitespace-only input counts as empty and only inner
        // spaces reach the whitespace check below.
        host = (host ?? "").Trim();
        if (host.Length == 0) return L10n.T("Sunucu adresi boş.");
        // For S3 and Azure, any '[' left in host or region means a preset placeholder was not
        // replaced, so an untouched "[bölge]" region is rejected.
        if ((p == Protocol.S3 || p == Protocol.AzureBlob)
            && (host.Contains('[') || (s3Region ?? "").Contains('[')))
            return L10n.T("Uç nokta/bölgedeki [köşeli parantezli] yer tutucuyu kendi değerinizle değiştirin.");
        // WebDAV start paths may keep the [kullanıcı] placeholder because Build fills it with the
        // user name; any other bracket is rejected.
        if (p == Protocol.WebDav && (remotePath ?? "").Contains('[') && !(remotePath ?? "").Contains("[kullanıcı]"))
            return L10n.T("Uzak başlangıçtaki [köşeli parantezli] yer tutucuyu kendi değerinizle değiştirin.");
        if (host.Contains("://")) return L10n.T("Sunucu adresine şema yazmayın (ftp://, sftp://); yalnız ad veya IP.");
        if (host.Any(char.IsWhiteSpace)) return L10n.T("Sunucu adresinde boşluk olamaz.");
        // Example: " 0443 " trims and parses to 443 and passes, while "0", "70000" or "abc" fail.
        if (!int.TryParse((port ?? "").Trim(), out var pn) || pn < 1 || pn > 65535) return L10n.T("Port 1–65535 arasında bir sayı olmalı.");
        // A blank user passes only for FTP, where Build switches to anonymous login, and for HTTP.
        if (string.IsNullOrWhiteSpace(user) && !(p == Protocol.Ftp || p == Protocol.Http))
            return L10n.T("Kullanıcı adı boş. (Yalnız düz FTP'de anonim giriş, salt okunur HTTP'de kimliksiz erişim olabilir.)");
        return null;
    }

    /// <summary>Bu protokol için hangi alanlar gösterilmeli (WPF DataTrigger'a gerek kalmasın diye burada).</summary>
    public static FieldSet Fields(Protocol p) => p switch
    {
        Protocol.Sftp => new(true, false, false, false, false, false, "Kullanıcı adı", "Parola", "", ""),
        Protocol.WebDav => new(false, true, false, false, false, true, "Kullanıcı adı", "Parola", "", ""),
        Protocol.Http => new(false, true, false, false, false, false, "Kullanıcı adı", "Parola", "", ""),
        Protocol.S3 => new(false, true, true, true, true, false, "Erişim anahtarı", "Gizli anahtar", "Kova (isteğe bağlı)", ""),
        Protocol.AzureBlob => new(false, true, false, false, true, false, "Depolama hesabı", "Hesap anahtarı / SAS", "Kapsayıcı (isteğe bağlı)", "[hesap].blob.core.windows.net"),
        _ => new(false, false, false, false, false, false, "Kullanıcı adı", "Parola", "", ""),
    };

    /// <summary>WebDAV ön ayarı: (uzak başlangıç yolu, LOCK/UNLOCK devri, ipucu).</summary>
    public static (string RemotePath, bool LockCycle, string Tip) DavPreset(int index) => index switch
    {
        0 => ("/remote.php/dav/files/[kullanıcı]/", false,
              "Nextcloud: Ayarlar → Güvenlik → 'Uygulama parolası' üretip parola olarak girin (2FA açıksa zorunlu). Yol kullanıcı adıyla dolar."),
        1 => ("/remote.php/dav/files/[kullanıcı]/", false,
              "ownCloud: Ayarlar → Güvenlik → 'Uygulama parolaları'ndan üretin. Yol kullanıcı adıyla dolar."),
        2 => ("/sites/[site]/Shared Documents/", true,
              "SharePoint: kütüphane yolu; yüklemede LOCK/UNLOCK açılır. Modern kimlik (MFA) gerektiren kiracılarda uygulama parolası ya da IIS temel kimlik gerekir."),
        3 => ("/", true, "IIS WebDAV: sanal dizin yolu; yüklemede LOCK/UNLOCK açılır."),
        4 => ("/", false, "Apache mod_dav / nginx: DAV etkin dizinin yolu (ör. /dav/)."),
        _ => ("", false, ""),
    };

    /// <summary>Profil kaydı için Site üret; parola burada tutulmaz.
    /// WebDAV'da remotePath'taki [kullanıcı] yer tutucusu girilen kullanıcı adıyla doldurulur.</summary>
    public static Site Build(Protocol p, string host, string port, string user, string? keyFile, string remotePath,
        bool anyCert, bool tls = true, string? s3Region = null, string? s3Bucket = null, bool s3PathStyle = false,
        int davPreset = -1)
    {
        // Example: user " ali " turns "/remote.php/dav/files/[kullanıcı]/" into
        // "/remote.php/dav/files/ali/".
        if (p == Protocol.WebDav && !string.IsNullOrEmpty(remotePath))
            remotePath = remotePath.Replace("[kullanıcı]", (user ?? "").Trim());
        // Cloud, WebDAV and HTTP sites follow the tls flag. Other protocols always get UseTls = true.
        // Certificate bypass is never set for plain FTP, or for a cloud site without TLS.
        bool cloud = p is Protocol.S3 or Protocol.AzureBlob;
        // Build itself never rejects input. A port that fails to parse falls back to
        // Site.DefaultPort(p, tls).
        var s = new Site
        {
            Protocol = p, Host = (host ?? "").Trim(),
            Port = int.TryParse((port ?? "").Trim(), out var pn) ? pn : Site.DefaultPort(p, tls),
            Username = (user ?? "").Trim(), RemotePath = (remotePath ?? "").Trim(),
            UseTls = !(cloud || p is Protocol.WebDav or Protocol.Http) || tls, AcceptAnyCertificate = anyCert && p != Protocol.Ftp && (!cloud || tls),
            Source = "manual"
        };
        // An empty FTP user means anonymous login, which is the case Validate lets through.
        if (p == Protocol.Ftp && s.Username.Length == 0)
        {
            s.Login = LoginMethod.Anonymous;
            s.Username = "anonymous";  // parola App.Settings.AnonymousEmail'den gelir
        }
        // A key file is stored only for SFTP and is ignored for every other protocol.
        if (p == Protocol.Sftp && !string.IsNullOrWhiteSpace(keyFile)) s.PrivateKeyFile = keyFile.Trim();
        if (p == Protocol.S3)
        {
            // A blank or missing region falls back to us-east-1.
            s.S3Region = string.IsNullOrWhiteSpace(s3Region) ? "us-east-1" : s3Region.Trim();
            s.S3Bucket = (s3Bucket ?? "").Trim();
            s.S3PathStyle = s3PathStyle;
        }
        // The lock cycle comes from the chosen WebDAV preset. With no preset (-1), WebDavLock
        // keeps whatever Site starts with.
        if (p == Protocol.WebDav && davPreset >= 0) s.WebDavLock = DavPreset(davPreset).LockCycle;
        if (p == Protocol.AzureBlob)
        {
            s.AzureContainer = (s3Bucket ?? "").Trim();      // sihirbaz "Kova" alanı Azure'da kapsayıcı
            // Path style is also stored for Azure sites, taken from the same wizard flag as for
            // S3.
            s.S3PathStyle = s3PathStyle;
        }
        return s;
    }

    /// <summary>Girilenlerle bir kez bağlan ve başlangıç dizinini listele. Dönüş: (başarı, ileti).</summary>
    public static async Task<(bool Ok, string Message)> TestAsync(Site site, string password, Action<string> log, CancellationToken ct)
    {
        // Anonymous sites send the configured anonymous e-mail as the password and ignore the
        // typed one.
        var pass = site.Login == LoginMethod.Anonymous ? App.Settings.AnonymousEmail : password;
        try
        {
            // await using disposes the client on every exit path, including failures during
            // connect or listing.
            await using var c = RemoteClientFactory.Create(site, pass);
            // Every forwarded line is passed through SessionSecretMask.MaskAll first.
            // Response-level lines starting with 331 are dropped, and all other levels pass
            // through.
            c.Log += (lvl, m) => { if (lvl != LogLevel.Response || !m.StartsWith("331")) log($"[{lvl}] {SessionSecretMask.MaskAll(m)}"); };
            await c.ConnectAsync(ct);
            var pwd = await c.GetWorkingDirectoryAsync(ct);
            // A blank remote path means the server's reported working directory is listed instead.
            var start = string.IsNullOrWhiteSpace(site.RemotePath) ? pwd : site.RemotePath;
            var list = await c.ListAsync(start, ct);
            await c.DisconnectAsync();
            // The message reports the listed path and how many items came back.
            return (true, string.Format(L10n.T("Bağlantı başarılı. {0} → {1} öğe."), start, list.Count));
        }
        catch (SftpPassphraseException x)
        {
            // Passphrase failures are caught first, so their message is returned without the
            // "Bağlanılamadı" prefix and skips the classification below.
            return (false, SessionSecretMask.UserMessage(x));
        }
        catch (Exception ex)
        {
            var msg = SessionSecretMask.UserMessage(ex);
            // Login markers are checked before refusal markers, so a message containing both is
            // reported as a rejected login. Any other message gets only the prefix.
            if (msg.Contains("530") || msg.Contains("401") || msg.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Authentication", StringComparison.OrdinalIgnoreCase))
                msg = string.Format(L10n.T("Giriş reddedildi — kullanıcı adı/parola yanlış olabilir. ({0})"), msg);
            else if (msg.Contains("refused", StringComparison.OrdinalIgnoreCase) || msg.Contains("reddetti", StringComparison.OrdinalIgnoreCase))
                msg = string.Format(L10n.T("Sunucu bağlantıyı reddetti — port veya protokol yanlış olabilir. ({0})"), msg);
            return (false, L10n.T("Bağlanılamadı: ") + msg);
        }
    }

    /// <summary>
    /// This is the only instance state here; every method is static.
    /// </summary>
    public bool PortWasDefault = true;   // kullanıcı porta dokunduğunda otomatik öneriyi engelle

    /// <summary>Profil adı önerisi. Biçim: "sunucu (kullanıcı)"; kullanıcı boş ya da anonimse yalnız sunucu.</summary>
    public static string SuggestName(string host, string user)
    {
        host = (host ?? "").Trim();
        user = (user ?? "").Trim();
        // An empty host gives the fixed name "Yeni Site", and the anonymous user set by Build is
        // left out. Example: ("srv", "anonymous") gives "srv", and ("srv", "ali") gives "srv
        // (ali)".
        if (host.Length == 0) return "Yeni Site";
        return user.Length > 0 && user != "anonymous" ? host + " (" + user + ")" : host;
    }

    /// <summary>Seçili protokolde hangi alanlar gösterilir, hangi etiketler kullanılır?</summary>
    public sealed record FieldSet(bool Key, bool Https, bool S3Preset, bool S3Region, bool Bucket, bool DavPreset,
        string UserLabel, string PassLabel, string BucketLabel, string HostTemplate);
}
