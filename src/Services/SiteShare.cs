/*
 * Turns a selection of sites into a pasteable text package sealed under a one-off share key, and
 * turns such a package back into sites on the receiving machine. Export copies each shareable
 * site, strips machine-bound fields and stored secrets, and can attach a plaintext password,
 * passphrase and SSH key contents; Pack then encrypts the JSON item list with a fresh key, bound
 * to the envelope header as associated data. Import reverses this: it decodes the envelope, checks
 * the format and expiry, opens the sealed data with the same header, then re-checks each site,
 * resets risky options, clears local identity and re-protects secrets on this machine. Pack and
 * Import must build the header string from Aad identically, so changing envelope fields or their
 * formatting breaks every existing package.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Vault;

namespace ObnoTra.Services;

/// <summary>
/// Tek site / site klasörü / tüm siteler kopyalayıp yapıştırarak başkasına verme aracı.
///
/// Paket biçimi: "obnotra-paylas:" öneki + base64(JSON zarf). Zarfın içeriği, kopyalama
/// anında üretilen tek kullanımlık bir PAYLAŞIM ANAHTARIYLA şifrelidir ve zarf başlığına
/// (AAD) bağlıdır; anahtar paketle birlikte değil, ayrıca verilir.
///
/// İçe aktarımda: 16 MB metin ve 5000 öğe üst sınırı; aktarılan sitede
/// AcceptAnyCertificate/AllowServerCommands/NoProxy kapatılır, bu makineye bağlı
/// kimlik ve yerel klasörler (<see cref="ClearLocalIdentity"/>) silinir.
/// </summary>
public static class SiteShare
{
    /// <summary>
    /// Import searches for this marker anywhere in the pasted text, so any text before it is
    /// ignored.
    /// </summary>
    public const string Prefix = "obnotra-paylas:";
    /// <summary>
    /// Written into Envelope.Format and into the AAD string; Import rejects any other value as an
    /// unsupported version.
    /// </summary>
    private const string Format = "obnotra-paylas-1";

    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 characters, checked against the raw pasted text before
    /// whitespace is removed.
    /// </summary>
    internal const int MaxTextChars = 16 * 1024 * 1024;
    /// <summary>
    /// Export refuses to pack more sites than this, and Import rejects a decrypted item list larger
    /// than this.
    /// </summary>
    internal const int MaxItems = 5000;

    /// <summary>Paylaşılabilir mi. Dropbox/OneDrive/Box siteleri paylaşılamaz;
    /// herkes kendi hesabını bağlar.</summary>
    public static bool Shareable(Site s) => !s.IsOAuthCloud;

    /// <summary>Dışa aktarım önizlemesindeki tek satır, taşınan gizler ve
    /// kimlik uyarılarıyla.</summary>
    public static string PreviewLine(Site x)
    {
        // Each tag appears only when its protected field is non-null, so a site with a password
        // and a key file gets both the password and SSH key tags, each translated through L10n.T.
        var extra = (x.PasswordProtected != null ? " · " + L10n.T("parola") : "") +
                    (x.PrivateKeyFile != null ? " · " + L10n.T("SSH anahtarı") : "") +
                    (x.KeyPassphraseProtected != null ? " · " + L10n.T("anahtar parolası") : "");
        if (x.IdentityNeedsSetup) extra += " · " + L10n.T("kimlik yeniden seçilene kadar bağlanmaz");
        // The pattern covers both null and an empty list, so the warning appears only when
        // something was actually removed.
        var removed = x.RemovedOnImport;
        if (removed is { Count: > 0 })
            extra += " · ⚠ " + string.Format(L10n.T("kaldırıldı: {0} — parola alınmadı, yeniden yapılandırın"), string.Join(", ", removed));
        return $"{x.Name}  ({x.ProtocolLabel}, {x.Username}@{x.Host}:{x.Port}){extra}";
    }

    /// <summary>İçe aktarımda bu makineye bağlı olduğu için silinen alanlar.</summary>
    [System.Flags]
    public enum IdentityCleared
    {
        /// <summary>
        /// Flags combine with |; for example, a site that had a key file and a jump host yields
        /// KeyFile | Jump = 10.
        /// </summary>
        None = 0,
        ClientCert = 1,      // <c>ClientCertFile</c> — istemci sertifika dosyası.
        KeyFile = 2,         // <c>PrivateKeyFile</c> / <c>SshCertificateFile</c>.
        Agent = 4,           // <c>SshAgent</c> / <c>SshAgentKey</c>.
        Jump = 8,            // <c>JumpSiteId</c> — atlama sunucusu bağı.
        Secret = 16,         // <c>PasswordProtected</c> + <c>KeyPassphraseProtected</c>.
        LocalPaths = 32,     // <c>LocalPath</c> / <c>PublishLocal</c>.
    }

    /// <summary>
    /// Adds the translated name of each set flag in a fixed order and joins them with commas; None
    /// gives an empty string.
    /// </summary>
    public static string Describe(IdentityCleared w)
    {
        var list = new List<string>();
        if (w.HasFlag(IdentityCleared.ClientCert)) list.Add(L10n.T("istemci sertifikası"));
        if (w.HasFlag(IdentityCleared.KeyFile)) list.Add(L10n.T("SSH anahtar dosyası yolu"));
        if (w.HasFlag(IdentityCleared.Agent)) list.Add(L10n.T("SSH agent seçimi"));
        if (w.HasFlag(IdentityCleared.Jump)) list.Add(L10n.T("atlama sunucusu bağı"));
        if (w.HasFlag(IdentityCleared.Secret)) list.Add(L10n.T("kayıtlı parola / anahtar parolası (passphrase)"));
        if (w.HasFlag(IdentityCleared.LocalPaths)) list.Add(L10n.T("yerel / yayın klasörü"));
        return string.Join(", ", list);
    }

    // Kimliği temizlenen sitenin notlarına eklenen açıklama.
    private static string SetupNote(IdentityCleared w) => string.Format(
        L10n.T("İçe aktarımda temizlendi: {0}. Bu site, Site Yöneticisi'nde kimlik (parola, anahtar, agent ya da atlama sunucusu) yeniden seçilene kadar bağlanmaz."),
        Describe(w));

    /// <summary>Bu makineye özel her şeyi söker. SFTP sitesi anahtar, agent ya da atlama
    /// sunucusu kullanıyorsa parolası da silinir ve site, kimlik yeniden seçilene kadar
    /// bağlanamaz olarak işaretlenir.</summary>
    public static IdentityCleared ClearLocalIdentity(Site s)
    {
        // Flags are computed from the incoming values before anything is wiped, because the wipe
        // below destroys that evidence.
        var cleared = IdentityCleared.None;
        bool hadKeyFile = !string.IsNullOrWhiteSpace(s.PrivateKeyFile);
        // Guid.Empty counts as no jump host, so an all-zero id does not set the Jump flag.
        bool hadJump = s.JumpSiteId is { } j && j != Guid.Empty;
        if (!string.IsNullOrWhiteSpace(s.ClientCertFile)) cleared |= IdentityCleared.ClientCert;
        if (hadKeyFile || !string.IsNullOrWhiteSpace(s.SshCertificateFile)) cleared |= IdentityCleared.KeyFile;
        if (s.SshAgent || !string.IsNullOrEmpty(s.SshAgentKey)) cleared |= IdentityCleared.Agent;
        if (hadJump) cleared |= IdentityCleared.Jump;
        if (!string.IsNullOrWhiteSpace(s.LocalPath) || !string.IsNullOrWhiteSpace(s.PublishLocal)) cleared |= IdentityCleared.LocalPaths;
        // Only SFTP sites that relied on a key file, the agent flag or a jump host are locked; an
        // SFTP site using only a password keeps it, and an SshCertificateFile or SshAgentKey alone
        // does not lock the site.
        bool sourceDecided =
            s.Protocol == Protocol.Sftp && (hadKeyFile || s.SshAgent || hadJump);
        s.ClientCertFile = null;
        s.ClientCertPasswordProtected = null;
        s.PrivateKeyFile = null;
        s.SshCertificateFile = null;
        // Secret is flagged here because the passphrase is cleared for every site, whatever its
        // protocol.
        if (!string.IsNullOrEmpty(s.KeyPassphraseProtected)) cleared |= IdentityCleared.Secret;
        s.KeyPassphraseProtected = null;
        s.SshAgent = false;
        s.SshAgentKey = null;
        s.SshAgentSource = SshAgentSource.Auto;
        s.JumpSiteId = null;
        // Local folders are reset to empty strings, not null.
        s.LocalPath = "";
        s.PublishLocal = "";
        s.LastConnected = null;
        if (sourceDecided)
        {
            // A locked site cannot use its password until an identity is chosen, so the password
            // goes too; Secret is flagged only if one was actually stored.
            if (!string.IsNullOrEmpty(s.PasswordProtected)) cleared |= IdentityCleared.Secret;
            s.PasswordProtected = null;
            s.IdentityNeedsSetup = true;
            if (hadJump) s.RouteNeedsSetup = true;
            // Appends the setup note on a new line after any existing notes, with their trailing
            // whitespace trimmed.
            s.Notes = (string.IsNullOrWhiteSpace(s.Notes) ? "" : s.Notes.TrimEnd() + "\n") + SetupNote(cleared);
        }
        return cleared;
    }

    /// <summary>Anahtar yolu girişi kimlik kilidini açar mı: yalnız form yüklenirken değil,
    /// kullanıcı düzenlerken ve girilen (kırpılmış) yol var olan bir dosyaysa.</summary>
    internal static bool KeyPathEntryUnlocks(string? path, bool loadingForm, bool userEditing,
        Func<string, bool> fileExists)
        => !loadingForm && userEditing && !string.IsNullOrWhiteSpace(path) && fileExists(path.Trim());

    // ---- zarf -----------------------------------------------------------

    /// <summary>Paketin dış zarfı; şifreli içerik base64 olarak <see cref="Data"/> içinde taşınır.</summary>
    private sealed class Envelope
    {
        public string Format { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Part of the AAD, so editing the expiry after export makes decryption fail.
        /// </summary>
        public DateTime? ExpiresUtc { get; set; }
        /// <summary>
        /// Bound into the AAD and compared with the decrypted item count on import.
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Sealed bytes in standard base64; only the outer envelope JSON gets the URL-safe
        /// encoding.
        /// </summary>
        public string Data { get; set; } = "";
    }

    // ---- içten ----------------------------------------------------------

    // Öğe: site (gizleri sökülmüş) + istenirse paketle birlikte şifreli taşınan gizler.
    internal sealed class Item
    {
        public Site Site { get; set; } = new();
        /// <summary>
        /// Plaintext values exist only inside the sealed payload.
        /// </summary>
        public string? Password { get; set; }
        public string? PrivateKey { get; set; }
        public string? PrivateKeyName { get; set; }
        public string? Passphrase { get; set; }
        /// <summary>
        /// Export always sets this to true; on Import, an SFTP item with key contents and Split
        /// false is read as the older layout, where the passphrase travelled in Password.
        /// </summary>
        public bool Split { get; set; }
    }

    /// <summary>
    /// Pack and Import both derive the key this way, so the receiver must enter the key text
    /// exactly as RecoveryKey.New produced it.
    /// </summary>
    private static byte[] KeyBytes(string key) => RecoveryKey.Derive(key);

    /// <summary>
    /// Joins Format, the round-trip creation time, the expiry (empty when null) and Count with '|'.
    /// </summary>
    private static string Aad(Envelope e)
        => $"{Format}|{e.CreatedUtc:O}|{e.ExpiresUtc:O}|{e.Count}";

    /// <summary>Dışa aktarımın metni + yapıştırmayı açan paylaşım anahtarı.</summary>
    public sealed record ExportResult(string Text, string Key, int Count, List<string> Skipped);

    /// <param name="expiresUtc">null = süresiz; verildiyse içe aktarma süreye bakar ve
    /// süresi geçmiş paketi reddeder.</param>
    /// <param name="includeSecrets">Parolaları, anahtar parolalarını ve okunabilen SSH
    /// anahtarlarını paketin şifreli içeriğine ekler. Dropbox/OneDrive/Box siteleri
    /// pakete alınmaz.</param>
    public static ExportResult Export(IEnumerable<Site> sites, DateTime? expiresUtc, bool includeSecrets)
    {
        var attached = new List<Item>();
        var skipped = new List<string>();
        foreach (var s in sites)
        {
            // Skipped names go back to the caller so it can show which OAuth cloud sites were left
            // out.
            if (!Shareable(s)) { skipped.Add(s.Name); continue; }
            // A JSON round trip gives a deep copy, so the stripping below never touches the user's
            // stored site; only properties System.Text.Json serializes are carried over.
            var copy = JsonSerializer.Deserialize<Site>(JsonSerializer.Serialize(s))!;
            // A fresh id keeps the sender's site id out of the package.
            copy.Id = Guid.NewGuid();
            copy.PasswordProtected = null;
            copy.PrivateKeyFile = null;
            copy.KeyPassphraseProtected = null;
            copy.SshCertificateFile = null;
            copy.ClientCertFile = null;
            copy.ClientCertPasswordProtected = null;
            copy.LastConnected = null;
            copy.Source = "paylasim";
            copy.SourceKey = null;

            ObnoTra.Models.SiteOptions.StripSecrets(copy);
            var item = new Item { Site = copy, Split = true };
            var sftp = s.Protocol == Protocol.Sftp;
            // These decisions read the original site s, because the copy's PrivateKeyFile is
            // already null.
            var hadKey = sftp && !string.IsNullOrWhiteSpace(s.PrivateKeyFile);
            var sharedKey = false;
            if (includeSecrets && hadKey && File.Exists(s.PrivateKeyFile))
            {
                // Key contents are attached only if the file exists and ReadPlain returns
                // non-blank text; otherwise the key counts as not shared.
                var plain = KeyFiles.ReadPlain(s.PrivateKeyFile!);
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    item.PrivateKey = plain;
                    item.PrivateKeyName = Path.GetFileName(s.PrivateKeyFile);
                    sharedKey = true;
                }
            }
            // Anahtarı taşınamayan SFTP sitesi alıcıda kimlik seçilene kadar bağlanmaz.
            if (hadKey && !sharedKey) copy.IdentityNeedsSetup = true;
            // && binds tighter than ||, so this is (key not shared) or (SFTP with agent) or (jump
            // host). In any of these cases the recipient must choose an identity, so no password
            // is sent.
            var needsChoice = hadKey && !sharedKey || (sftp && s.SshAgent) || s.UsesJump;
            var plainPassword = Secrets.Unprotect(s.PasswordProtected);
            var plainPass = SiteSecrets.Passphrase(s);
            // Eski kayıtlarda anahtar parolası parola alanında tutuluyordu.
            if (hadKey && (s.SecretsVersion == null || s.SecretsVersion < 2))
            {
                if (string.IsNullOrEmpty(plainPass)) { plainPass = plainPassword; plainPassword = null; }
            }
            // The password travels only when secrets are requested, the login method is not Ask,
            // and no identity choice is needed.
            if (includeSecrets && s.Login != LoginMethod.Ask && !needsChoice) item.Password = plainPassword;
            // A passphrase is sent only together with the key contents it unlocks.
            if (includeSecrets && sharedKey) item.Passphrase = plainPass;
            attached.Add(item);
        }
        // The limit counts only shareable sites, after skipped ones are removed.
        if (attached.Count > MaxItems)
            throw new InvalidOperationException(string.Format(L10n.T("Tek pakette en çok {0} site paylaşılabilir; seçimi bölün."), MaxItems));
        // Reached for empty input or for a selection made up only of OAuth cloud sites.
        if (attached.Count == 0)
            throw new InvalidOperationException(L10n.T("Paylaşılabilir site yok (Dropbox/OneDrive/Box hesapları paylaşılamaz; herkes kendi hesabını bağlar)."));
        return Pack(attached, expiresUtc, skipped);
    }

    /// <summary>Öğe listesini yeni bir paylaşım anahtarıyla mühürleyip paket metnine çevirir.</summary>
    internal static ExportResult Pack(List<Item> items, DateTime? expiresUtc, List<string>? skipped = null)
    {
        // Each call creates a new key, so two exports of the same sites are opened with different
        // keys.
        var key = RecoveryKey.New();
        // Aad reads these same fields, so they must not change between sealing and serialization.
        var env = new Envelope { Format = Format, CreatedUtc = DateTime.UtcNow, ExpiresUtc = expiresUtc, Count = items.Count };
        var json = JsonSerializer.SerializeToUtf8Bytes(items);
        var kb = KeyBytes(key);
        // The finally block zeroes the derived key and the plaintext JSON even if sealing throws.
        try { env.Data = Convert.ToBase64String(VaultKeys.SealWith(kb, json, Aad(env))); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kb); System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
        // URL-safe base64 without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped; Import reverses each step.
        var text = Prefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(env)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // A null skipped list becomes an empty one.
        return new ExportResult(text, key, items.Count, skipped ?? []);
    }

    /// <summary>Paket metnini paylaşım anahtarıyla açıp aktarılacak siteleri döndürür.</summary>
    public static List<Site> Import(string text, string key, DateTime nowUtc)
        => Import(text, key, nowUtc, null);

    /// <summary>Paket metnini açar; alan denetiminden geçemeyen siteler atlanır ve
    /// nedenleri <paramref name="rejected"/> listesine eklenir.</summary>
    public static List<Site> Import(string text, string key, DateTime nowUtc, List<string>? rejected)
    {
        // Because the size check runs before whitespace is stripped, heavily padded text can be
        // rejected even if its content would fit.
        if (text.Length > MaxTextChars)
            throw new FormatException(L10n.T("Paylaşım paketi çok büyük."));
        // Paket elden ele dolaşır: araya giren satır sonu/boşluk atılır.
        text = new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        var pos = text.IndexOf(Prefix, StringComparison.Ordinal);
        if (pos < 0)
            throw new FormatException(L10n.T("Bu bir obnoTra paylaşım paketi değil."));
        // Everything after the first prefix is taken, converted back to standard base64
        // characters.
        var b64 = text[(pos + Prefix.Length)..].Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 10 gives (4 - 2) % 4 = 2 '=' characters, and a length
        // of 12 gives 0.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        Envelope env;
        // Both bad base64 and bad JSON become the same translated FormatException.
        try { env = JsonSerializer.Deserialize<Envelope>(Convert.FromBase64String(b64))!; }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new FormatException(L10n.T("Paylaşım paketi bozuk (eksik kopyalanmış olabilir)."));
        }
        // The JSON literal null deserializes to null despite the ! operator, so it is checked
        // here.
        if (env == null || env.Format != Format)
            throw new FormatException(L10n.T("Paylaşım paketinin sürümü desteklenmiyor."));
        // Expiry is compared with the caller's nowUtc; a package with no expiry is always
        // accepted. Because the expiry is part of the AAD, altering it makes the open step fail.
        if (env.ExpiresUtc is { } exp && nowUtc > exp)
            throw new InvalidOperationException(string.Format(L10n.T("Paylaşımın süresi dolmuş ({0:g}). Gönderenden yenisini isteyin."), exp.ToLocalTime()));
        if (string.IsNullOrEmpty(env.Data))
            throw new FormatException(L10n.T("Paylaşım paketi bozuk (eksik kopyalanmış olabilir)."));
        var kb = KeyBytes(key);
        byte[] json;
        // A wrong key or an altered header or ciphertext surfaces as VaultAuthException, which is
        // rethrown with a translated message; the derived key is zeroed in every case.
        try { json = VaultKeys.OpenWith(kb, Convert.FromBase64String(env.Data), Aad(env)); }
        catch (ObnoTra.Services.Vault.VaultAuthException)
        {
            throw new ObnoTra.Services.Vault.VaultAuthException(
                L10n.T("Paylaşım anahtarı yanlış ya da paket değiştirilmiş."));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kb); }
        List<Item> items;
        // A null JSON payload becomes an empty list, which then fails the count check unless the
        // envelope also says 0.
        try { items = JsonSerializer.Deserialize<List<Item>>(json) ?? new(); }
        catch (JsonException)
        {
            throw new FormatException(L10n.T("Paylaşım paketi bozuk (eksik kopyalanmış olabilir)."));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
        // The decrypted count must match the sealed envelope count exactly.
        if (items.Count > MaxItems || items.Count != env.Count)
            throw new FormatException(L10n.T("Paylaşım paketi bozuk (eksik kopyalanmış olabilir)."));

        var result = new List<Site>();
        foreach (var it in items)
        {
            // Null items, and items without a site, are dropped without a reason.
            if (it is not { Site: { } up }) continue;
            // OAuth cloud sites are also dropped here without adding to rejected.
            if (up.IsOAuthCloud) continue;
            var shapeProblem = ObnoTra.Services.Importers.ImportText.SiteFieldsProblem(up);
            if (shapeProblem is not null)
            {
                // The reason is prefixed with the site name, quoted and limited to 60 characters.
                rejected?.Add(ObnoTra.Services.Importers.ImportText.Quote(up.Name, 60) + ": " + shapeProblem);
                continue;
            }
            up.Id = Guid.NewGuid();
            up.Source = "paylasim";
            up.SourceKey = null;
            up.AcceptAnyCertificate = false;
            up.AllowServerCommands = false;
            up.NoProxy = false;
            // Any protected passphrase in the package is dropped; a new one is set below only from
            // the item's plaintext Passphrase.
            up.KeyPassphraseProtected = null;
            // Marks the split layout, so the older rule of reading the passphrase from the
            // password field does not apply to this site.
            up.SecretsVersion = 2;
            // Eski biçimde anahtar parolası parola alanında gelir.
            if (!it.Split && up.Protocol == Protocol.Sftp && !string.IsNullOrWhiteSpace(it.PrivateKey))
            {
                it.Passphrase = it.Password;
                it.Password = null;
            }
            // Export has already nulled PrivateKeyFile, so for its packages a key never locks the
            // site here; that case is handled by the keyClaimed check below.
            var cleared = ClearLocalIdentity(up);
            // Anahtar iddia edilip içeriği gelmediyse site kimlik seçilene kadar kilitli kalır.
            bool keyClaimed = it.PrivateKey != null || it.PrivateKeyName != null;
            if (up.Protocol == Protocol.Sftp && keyClaimed && string.IsNullOrWhiteSpace(it.PrivateKey))
            {
                // Skips a second note if ClearLocalIdentity has already locked the site.
                if (!up.IdentityNeedsSetup)
                    up.Notes = (string.IsNullOrWhiteSpace(up.Notes) ? "" : up.Notes.TrimEnd() + "\n") + SetupNote(IdentityCleared.KeyFile | IdentityCleared.Secret);
                up.IdentityNeedsSetup = true;
                it.Password = null;
            }
            // The password is stored below only when SanitizeUntrusted reports no removed identity
            // and the site is not locked.
            ObnoTra.Models.SiteOptions.SanitizeUntrusted(up, out var identityRemoved, cleared.HasFlag(IdentityCleared.Jump));
            up.PasswordProtected = string.IsNullOrEmpty(it.Password) || identityRemoved || up.IdentityNeedsSetup
                ? null : Secrets.Protect(it.Password);
            // A key file is written only for sites left unlocked.
            if (!string.IsNullOrEmpty(it.PrivateKey) && !up.IdentityNeedsSetup)
            {
                Directory.CreateDirectory(SshKeyGen.KeysDir);
                // Gelen dosya adı yalnız güvenli karakterlere indirgenir.
                var safe = new string((it.PrivateKeyName ?? "anahtar").Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').ToArray());
                if (safe.Length == 0 || safe.StartsWith('.')) safe = "anahtar";
                // "paylasim-" (9 characters) plus the first 11 hex digits of a new Guid gives a
                // 20-character prefix, so two imports of the same key name do not collide.
                var dst = Path.Combine(SshKeyGen.KeysDir, $"paylasim-{Guid.NewGuid():N}"[..20] + "-" + safe);
                KeyFiles.WriteEncrypted(dst, it.PrivateKey);
                up.PrivateKeyFile = dst;
                // The passphrase is protected on this machine only when it is non-empty.
                up.KeyPassphraseProtected = string.IsNullOrEmpty(it.Passphrase) ? null : Secrets.Protect(it.Passphrase);
            }
            result.Add(up);
        }
        return result;
    }
}
