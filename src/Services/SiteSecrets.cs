using System.Text;
using System.Text.Json;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using Renci.SshNet;

namespace ObnoTra.Services;

/// <summary>
/// Sitenin saklanan gizli bilgilerinin sürümü ve SFTP anahtar parolasının hesap parolasından ayrılması:
/// anahtarlı SFTP sitelerinde eski sürümün parola alanına yazdığı anahtar parolası kendi alanına taşınır,
/// ayrıca bir gölge dosyası kaydı tutulur.
/// </summary>
public static class SiteSecrets
{
    /// <summary>Gizli bilgilerin güncel saklama sürümü.</summary>
    public const int CurrentVersion = 2;

    /// <summary>Anahtarlı SFTP sitelerinin anahtar parolası yedeğini tutan gölge dosyası.</summary>
    public static string ShadowFile => Path.Combine(AppPaths.DataDir, "sites.sirlar-v2.json");

    /// <summary>Korumalı parola verisinin etiketi (SHA-256, onaltılık) — parola değişti mi karşılaştırmak için.</summary>
    internal static string Tag(string blob) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(blob)));

    /// <summary>
    /// Siteyi güncel gizli bilgi sürümüne taşır. Anahtarlı SFTP sitelerinde parola alanındaki değer anahtar parolası
    /// alanına taşınır; gölge kaydı aynı siteye ve anahtar dosyasına aitse, parola değişmemişken kayıptan geri
    /// alınabilecek anahtar parolası gölgeden geri konur, konamıyorsa sitenin notlarına uyarı eklenir.
    /// Bir değişiklik yapıldıysa true döner.
    /// </summary>
    public static bool Migrate(Site s, ShadowEntry? shadow = null)
    {
        // A null version counts as old; a site already at the current version is left untouched
        // and reports no change.
        if (s.SecretsVersion is >= CurrentVersion) return false;
        var changed = false;
        var keyed = s.Protocol == Protocol.Sftp && !string.IsNullOrWhiteSpace(s.PrivateKeyFile);
        // The shadow record applies only to the same site and the same key file, with the path
        // compared case-insensitively; otherwise the branch without a shadow is used.
        if (keyed && shadow is not null && shadow.Id == s.Id
            && string.Equals(shadow.KeyFile, s.PrivateKeyFile, StringComparison.OrdinalIgnoreCase))
        {
            // Parola alanı gölgedeki hesap parolasıyla aynı mı?
            var pwdMatchesShadow = !string.IsNullOrEmpty(s.PasswordProtected) && shadow.PasswordTag is not null
                                   && shadow.PasswordTag == Tag(s.PasswordProtected);
            // With no password, tagMine is null, so a shadow with no password tag also counts as
            // unchanged.
            var tagMine = string.IsNullOrEmpty(s.PasswordProtected) ? null : Tag(s.PasswordProtected);
            // Gölgedeki anahtar parolası ancak parola değişmemişse ve ana parola koruması aynıysa geri konur.
            var fromShadow = shadow.PasswordTag == tagMine
                             && (string.IsNullOrEmpty(shadow.Passphrase)
                                 || Secrets.IsMasterEncrypted(shadow.Passphrase) == App.Settings.MasterPasswordEnabled);
            // A password equal to the shadow's recorded account password is a real account
            // password and stays; any other value moves only into an empty passphrase slot.
            if (!string.IsNullOrEmpty(s.PasswordProtected) && !pwdMatchesShadow && string.IsNullOrEmpty(s.KeyPassphraseProtected))
            {
                s.KeyPassphraseProtected = s.PasswordProtected;
                s.PasswordProtected = null;
                changed = true;
            }
            // Runs after the move, so a passphrase just taken from the password field is never
            // replaced by the shadow one.
            if (string.IsNullOrEmpty(s.KeyPassphraseProtected) && !string.IsNullOrEmpty(shadow.Passphrase))
            {
                if (fromShadow)
                {
                    s.KeyPassphraseProtected = shadow.Passphrase;
                    changed = true;
                }
                else
                {
                    var stale = L10n.T("Anahtar parolası eski bir sürümde değişen kayıttan geri konmadı; Site Yöneticisi'nde anahtar parolasını yeniden girin.");
                    // The Contains check keeps repeated runs from adding the warning twice.
                    if (!(s.Notes ?? "").Contains(stale))
                        s.Notes = (string.IsNullOrWhiteSpace(s.Notes) ? "" : s.Notes.TrimEnd() + "\n") + stale;
                    // Reported as a change even when the note was already present.
                    changed = true;
                }
            }
        }
        else if (keyed && !string.IsNullOrEmpty(s.PasswordProtected) && string.IsNullOrEmpty(s.KeyPassphraseProtected))
        {
            // Gölge kaydı yok: anahtarlı sitede parola alanı anahtar parolası sayılır.
            s.KeyPassphraseProtected = s.PasswordProtected;
            s.PasswordProtected = null;
            changed = true;
        }
        // Stamped even when nothing moved, so a site goes through this at most once.
        s.SecretsVersion = CurrentVersion;
        return changed;
    }

    /// <summary>Ağaçtaki tüm siteleri taşır; değişen site sayısını döner.</summary>
    public static int MigrateAll(SiteFolder root, IReadOnlyDictionary<Guid, ShadowEntry>? shadow = null) => root.AllSites()
        .Count(s => Migrate(s, shadow is not null && shadow.TryGetValue(s.Id, out var e) ? e : null));

    /// <summary>Gölge dosyasını okur; yoksa ya da okunamazsa null.</summary>
    public static Dictionary<Guid, ShadowEntry>? ReadShadow()
    {
        try
        {
            if (!File.Exists(ShadowFile)) return null;
            // When several entries share an Id, only the first is kept; a JSON null yields null.
            return JsonSerializer.Deserialize<List<ShadowEntry>>(File.ReadAllText(ShadowFile))?
                .GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception) { return null; }
    }

    /// <summary>Anahtarlı SFTP sitelerinin gölge kayıtlarını yazar; hiç yoksa dosya silinir.</summary>
    public static void WriteShadow(SiteFolder root)
    {
        var all = root.AllSites().Where(s => s.Protocol == Protocol.Sftp
            && !string.IsNullOrWhiteSpace(s.PrivateKeyFile)
            && (!string.IsNullOrEmpty(s.KeyPassphraseProtected) || !string.IsNullOrEmpty(s.PasswordProtected)))
            .Select(s => new ShadowEntry
            {
                Id = s.Id,
                KeyFile = s.PrivateKeyFile,
                Passphrase = s.KeyPassphraseProtected,
                PasswordTag = string.IsNullOrEmpty(s.PasswordProtected) ? null : Tag(s.PasswordProtected),
            }).ToList();
        // With no keyed entries the file is deleted, so old records cannot be restored later.
        if (all.Count == 0)
        {
            if (File.Exists(ShadowFile)) File.Delete(ShadowFile);
            return;
        }
        // Writing to a temp file and then moving it over the target means a reader sees either the
        // old file or the new one, not a half-written one.
        var tmp = ShadowFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all));
        File.Move(tmp, ShadowFile, overwrite: true);
    }

    /// <summary>Tüm sitelere taşımadan güncel sürümü işler.</summary>
    public static void Stamp(SiteFolder root)
    {
        foreach (var s in root.AllSites()) s.SecretsVersion = CurrentVersion;
    }

    /// <summary>Sitenin anahtar parolasının düz metni.</summary>
    public static string? Passphrase(Site s) => Secrets.Unprotect(s.KeyPassphraseProtected);

    /// <summary>
    /// Sitenin özel anahtarını açar: önce kayıtlı anahtar parolasıyla, sonra parolasız, en son verilen hesap
    /// parolasıyla. Hesap parolası anahtar parolası olarak kullanıldıysa <paramref name="passwordUsedAsPassphrase"/> true olur.
    /// </summary>
    public static PrivateKeyFile OpenSiteKey(Site s, string? password, out bool passwordUsedAsPassphrase)
    {
        passwordUsedAsPassphrase = false;
        var file = s.PrivateKeyFile ?? throw new InvalidOperationException(L10n.T("Anahtar dosyası tanımlı değil."));
        Exception? first = null;
        var pass = Passphrase(s);
        var certPath = string.IsNullOrWhiteSpace(s.SshCertificateFile) ? null : s.SshCertificateFile;
        if (!string.IsNullOrEmpty(pass))
        {
            // Missing file, missing folder and certificate errors propagate at once, since no
            // other passphrase can fix them; other failures fall through to the next attempt.
            try { return KeyFiles.Open(file, pass, certPath); }
            catch (Exception e) when (e is not FileNotFoundException
                                      and not DirectoryNotFoundException
                                      and not SshCertificateException)
            {
                first = e;
            }
        }
        try { return KeyFiles.Open(file, null, certPath); }
        catch (Exception e) when (e is not FileNotFoundException and not DirectoryNotFoundException and not SshCertificateException)
        {
            // The stored-passphrase failure, if any, takes priority over this one as the error
            // reported.
            first ??= e;
            if (string.IsNullOrEmpty(password)) throw first;
        }
        // A password equal to the stored passphrase was already tried; a failure here propagates
        // with its own exception.
        if (!string.IsNullOrEmpty(password) && password != pass)
        {
            var key = KeyFiles.Open(file, password, certPath);
            // Set only after the key opened, so a failed attempt leaves it false.
            passwordUsedAsPassphrase = true;
            return key;
        }
        throw first ?? new InvalidOperationException(L10n.T("Anahtar açılamadı."));
    }

    /// <summary>
    /// Hesap parolası sunucuya gönderilebilir mi: anahtar parolası olarak kullanılmadıysa, boş değilse,
    /// site güncel sürümdeyse ve anahtar parolasıyla aynı değilse.
    /// </summary>
    public static bool MaySendAccountPassword(Site s, string? password, bool passwordUsedAsPassphrase)
        => !passwordUsedAsPassphrase && !string.IsNullOrEmpty(password)
           && s.SecretsVersion is >= CurrentVersion
           && password != Passphrase(s);

    /// <summary>Gölge dosyasındaki bir sitenin kaydı.</summary>
    public sealed class ShadowEntry
    {
        public Guid Id { get; set; }
        public string? KeyFile { get; set; }

        // Sitenin korumalı anahtar parolası.
        public string? Passphrase { get; set; }

        // Korumalı hesap parolasının etiketi (bkz. Tag).
        public string? PasswordTag { get; set; }
    }
}
