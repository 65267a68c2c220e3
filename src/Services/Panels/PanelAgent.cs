/*
 * Manages one ed25519 key pair on disk and uses it to drive an agent script on hosting-panel
 * servers over a root SSH session. It also builds the one-line install command that downloads that
 * script, checks its SHA-256 against the embedded copy and installs the public key. Each
 * structured command checks its inputs and then goes through RunAsync, RunCoreAsync and Parse. It
 * ends by turning any reply whose "ok" is false into an IOException. Apply turns an agent grant
 * into a stored site. The key files are the shared state, so EnsureKeyAsync must run before any
 * command, or RunCoreAsync throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using Renci.SshNet;
namespace ObnoTra.Services.Panels;
public static class PanelAgent
{
    public const string KeyName = "obnotra_ed25519";
    /// <summary>
    /// The private key lives in SshKeyGen.KeysDir, and the public key is the same path with ".pub"
    /// appended.
    /// </summary>
    public static string PrivateKeyPath =>
        Path.Combine(SshKeyGen.KeysDir, KeyName);
    public static string PublicKeyPath => PrivateKeyPath + ".pub";
    /// <summary>
    /// Both files must exist, so a lone private key counts as no key.
    /// </summary>
    public static bool HasKey =>
        File.Exists(PrivateKeyPath) && File.Exists(PublicKeyPath);
    /// <summary>
    /// Gives an empty string when there is no key; otherwise the trimmed text of the .pub file,
    /// which InstallCommand and GrantAsync send to the server.
    /// </summary>
    public static string PublicKeyLine =>
        HasKey ? File.ReadAllText(PublicKeyPath).Trim() : "";
    /// <summary>Yoksa ed25519 ajan anahtarını üretir; varsa diskte
    /// şifreler.</summary>
    public static async Task EnsureKeyAsync(CancellationToken ct)
    {
        // An existing key still goes through KeyFiles.EncryptInPlace, so keys created before that
        // step are handled on the next call too.
        if (HasKey)
        {
            KeyFiles.EncryptInPlace(PrivateKeyPath);
            return;
        }
        // The comment is "obnotra-agent@" plus this machine's name, so keys from different
        // machines can be told apart.
        await SshKeyGen.GenerateAsync(KeyName, "ed25519", "",
            "obnotra-agent@" + Environment.MachineName, ct);
        KeyFiles.EncryptInPlace(PrivateKeyPath);
    }
    /// <summary>Gömülü ajan betiği (obnotra-agent.sh).</summary>
    public static string EmbeddedScript()
    {
        // A missing manifest resource throws InvalidOperationException instead of passing null to
        // StreamReader.
        using var r = new StreamReader(
            typeof(PanelAgent).Assembly.GetManifestResourceStream(
                "obnotra-agent.sh")
            ?? throw new InvalidOperationException(
                ObnoTra.Services.L10n.T(
                "obnotra-agent.sh gömülü değil")), System.Text.Encoding.UTF8);
        // Line endings are normalized before hashing, so ScriptSha256 matches the LF file that the
        // server downloads and checks.
        return r.ReadToEnd().Replace("\r\n", "\n"); // Linux'a LF
    }
    /// <summary>Gömülü betiğin SHA-256'sı (küçük harf hex).</summary>
    public static string ScriptSha256()
    {
        // The hex is lowercased to the form sha256sum prints. InstallCommand pipes "hash  path" to
        // sha256sum -c, and a mismatch stops the && chain before bash runs.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(EmbeddedScript())))
            .ToLowerInvariant();
    }
    /// <summary>root SSH ile yapıştırılacak tek satırlık kurulum komutu
    /// (pipe yerine geçici dosya; indirilen betik SHA-256 ile
    /// doğrulanır).</summary>
    public static string InstallCommand(
        string agentUrl = "https://downloads.example/agent/obnotra-agent.sh")
        => $"( f=$(mktemp) && curl -fsSL {agentUrl} -o \"$f\" && " +
           $"echo \"{ScriptSha256()}  $f\" | sha256sum -c - && " +
           $"bash \"$f\" install '{PublicKeyLine}'; r=$?; rm -f \"$f\"; exit $r )";
    /// <summary>root SSH'ta `obnotra-agent {command}` çalıştırır; stdout
    /// satırını döndürür.</summary>
    public static Task<string> RunAsync(string host, int port,
        string command, CancellationToken ct,
        Action<LogLevel, string>? log = null, TimeSpan? timeout = null)
        // UI thread'i bloklamasın diye tüm SSH oturumu arka plan
        // thread'inde döner.
        => Task.Run(() => RunCoreAsync(
            host, port, command, ct, log, timeout), ct);

    /// <summary>
    /// The key is checked first, so a missing key fails before any network work. The handler is
    /// attached before ConnectAsync because the host key arrives during the connect.
    /// </summary>
    private static async Task<string> RunCoreAsync(string host, int port,
        string command, CancellationToken ct,
        Action<LogLevel, string>? log, TimeSpan? timeout)
    {
        if (!HasKey)
            throw new InvalidOperationException(
                ObnoTra.Services.L10n.T(
                "obnoTra ajan anahtarı yok (Seçenekler → Güvenlik → SSH'tan üretin)."));
        var key = KeyFiles.Open(PrivateKeyPath);
        // The 20-second timeout covers only connecting; the command itself gets CommandTimeout
        // below.
        var info = new ConnectionInfo(host, port, "root",
            new PrivateKeyAuthenticationMethod("root", key))
        { Timeout = TimeSpan.FromSeconds(20) };
        // Host anahtarı, siteler gibi host-CA ve güven denetiminden geçer.
        var siteRef = new ObnoTra.Models.Site
        {
            Host = host, Port = port,
            Protocol = ObnoTra.Models.Protocol.Sftp, Username = "root",
        };
        // Host-key algorithms are set on the ConnectionInfo before the client is built from it.
        Renci.SshNet.SshClient ssh;
        ObnoTra.Services.Remote.SshHostCa.ConfigureHostKeyAlgorithms(info, host);
        // Scope warnings are only computed and logged when a log callback was given.
        if (log is not null)
            foreach (var w in ObnoTra.Services.Remote.SshHostCa.InvalidScopeWarnings(App.Settings))
                log(ObnoTra.Services.Remote.LogLevel.Warn, w);
        using (ssh = new Renci.SshNet.SshClient(info))
        {
            // The synthetic root/SFTP site lets host-key checks use the same per-site trust
            // records as normal sites.
            ssh.HostKeyReceived += (_, e) =>
                ObnoTra.Services.Remote.HostKeyTrust.Verify(siteRef, e, log);
            await ssh.ConnectAsync(ct);
            using var cmd = ssh.CreateCommand("obnotra-agent " + command);
            // 60 seconds applies unless the caller passes a timeout; StatusAsync passes 2 minutes
            // and DbDumpAsync 30.
            cmd.CommandTimeout = timeout ?? TimeSpan.FromSeconds(60);
            // Execute blocks, so it runs on a pool thread. The token only stops it from starting,
            // not the running command.
            string output = await Task.Run(() => cmd.Execute(), ct);
            // Çıktı boşsa hata; doluysa ayrıştırmaya bırak.
            if (string.IsNullOrWhiteSpace(output))
                throw new IOException(
                    ObnoTra.Services.L10n.T("Ajan yanıt vermedi: ") +
                    (cmd.Error ?? "").Trim());
            // Surrounding whitespace and the trailing newline are trimmed before the JSON is
            // parsed.
            return output.Trim();
        }
    }
    /// <summary>
    /// Names are matched case-insensitively, so "OK" or "Sites" in the reply still bind to the
    /// attributed names.
    /// </summary>
    private static readonly JsonSerializerOptions J =
        new() { PropertyNameCaseInsensitive = true };
    // Ajan stdout'u JSON değilse ham JsonException yerine anlaşılır bir
    // hata verilir.
    private static T Parse<T>(string json) where T : class
    {
        try
        {
            // A literal JSON null also becomes an IOException. It is thrown inside the try but is
            // not a JsonException, so the catch does not rewrap it.
            return JsonSerializer.Deserialize<T>(json, J)
                ?? throw new IOException(ObnoTra.Services.L10n.T("Ajan yanıtı boş."));
        }
        catch (JsonException)
        {
            // Only the reply's length is reported, not its text.
            throw new IOException(string.Format(
                ObnoTra.Services.L10n.T("Ajan yanıtı JSON değil ({0} karakter)."), json.Length));
        }
    }

    // ---- yapılı komutlar ----
    public sealed class Info
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("panel")]
        public string Panel { get; set; } = "";
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";
        [JsonPropertyName("agent")]
        public string Agent { get; set; } = "";
        [JsonPropertyName("host")]
        public string Host { get; set; } = "";
        [JsonPropertyName("sshPort")]
        public int SshPort { get; set; } = 22;
        [JsonPropertyName("ftpTls")]
        public bool FtpTls { get; set; }
    }

    public sealed class SiteEntry
    {
        [JsonPropertyName("domain")]
        public string Domain { get; set; } = "";
        [JsonPropertyName("user")]
        public string User { get; set; } = "";
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        [JsonPropertyName("sftp")] public bool Sftp { get; set; }
        [JsonPropertyName("ftp")] public bool Ftp { get; set; }
        // İçe aktarma kutucuğu; JSON'a dahil değil.
        [JsonIgnore] public bool Selected { get; set; } = true;
        /// <summary>
        /// The agent sends whether this domain already has a grant.
        /// </summary>
        [JsonPropertyName("granted")] public bool Granted { get; set; }
    }
    /// <summary>
    /// Reply to "list"; Sites stays an empty list when the field is missing.
    /// </summary>
    public sealed class ListResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("panel")]
        public string Panel { get; set; } = "";
        [JsonPropertyName("sites")]
        public List<SiteEntry> Sites { get; set; } = [];
    }
    /// <summary>
    /// Reply to "grant". Apply reads Protocol, Port, User, Path and, for FTP, Password.
    /// </summary>
    public sealed class Grant
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("protocol")]
        public string Protocol { get; set; } = "";
        [JsonPropertyName("host")]
        public string Host { get; set; } = "";
        [JsonPropertyName("port")] public int Port { get; set; }
        [JsonPropertyName("user")]
        public string User { get; set; } = "";
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        [JsonPropertyName("password")]
        public string? Password { get; set; }
    }
    public sealed class Simple
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        /// <summary>
        /// Number of grants removed; RevokeAllAsync returns it, and it is 0 if the agent omits it.
        /// </summary>
        [JsonPropertyName("revoked")] public int Revoked { get; set; }
    }

    // ---- Hesap Kokpiti (ajan ≥ 1.3) ----
    public sealed class DbInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// Stays -1 when the agent leaves out the size, the same as DiskBytes, Files and FreeBytes
        /// below.
        /// </summary>
        [JsonPropertyName("bytes")] public long Bytes { get; set; } = -1;
    }
    /// <summary>
    /// Reply to "status"; the SSL fields feed SslExpiresUtc and SslDaysLeft.
    /// </summary>
    public sealed class Status
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("domain")]
        public string Domain { get; set; } = "";
        [JsonPropertyName("user")]
        public string User { get; set; } = "";
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        /// <summary>
        /// Stays -1 when omitted, so callers can tell a missing value from a real 0.
        /// </summary>
        [JsonPropertyName("diskBytes")]
        public long DiskBytes { get; set; } = -1;
        [JsonPropertyName("files")]
        public long Files { get; set; } = -1;
        [JsonPropertyName("freeBytes")]
        public long FreeBytes { get; set; } = -1;
        [JsonPropertyName("php")]
        public string Php { get; set; } = "";
        [JsonPropertyName("databases")]
        public List<DbInfo> Databases { get; set; } = [];
        [JsonPropertyName("errorLog")]
        public string ErrorLog { get; set; } = "";
        [JsonPropertyName("sslNotAfter")]
        public long SslNotAfter { get; set; }      // unix; 0 = SSL yok/okunamadı
        [JsonPropertyName("sslIssuer")]
        public string SslIssuer { get; set; } = "";
        /// <summary>
        /// Worked example: with 10.5 days left the result is 10. With expiry half a day past,
        /// Floor(-0.5) gives -1, so any expired certificate is negative.
        /// </summary>
        [JsonIgnore] public DateTime? SslExpiresUtc =>
            SslNotAfter > 0 ? DateTimeOffset.FromUnixTimeSeconds(SslNotAfter).UtcDateTime : null;
        /// <summary>SSL'in bitmesine kaç gün kaldı — null: SSL yok/okunamadı.</summary>
        public int? SslDaysLeft(DateTime nowUtc) =>
            SslExpiresUtc is { } exp ? (int)Math.Floor((exp - nowUtc).TotalDays) : null;
    }
    /// <summary>
    /// Reply to "log"; Lines holds the returned tail lines in the agent's order.
    /// </summary>
    public sealed class LogTail
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("file")]
        public string File { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("lines")]
        public List<string> Lines { get; set; } = [];
    }
    /// <summary>
    /// Reply to "dbdump": where the dump file was written on the server, plus its size and hash.
    /// </summary>
    public sealed class DbDump
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("database")]
        public string Database { get; set; } = "";
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";
        [JsonPropertyName("relative")]
        public string Relative { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Every wrapper follows the same pattern: run one agent verb, parse it into its type, and on
    /// ok=false throw the agent's error text or a localized "&lt;verb&gt; failed".
    /// </summary>
    public static async Task<Info> InfoAsync(string host, int port, CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        var r = Parse<Info>(await RunAsync(host, port, "info", ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("info başarısız"));
        return r;
    }
    public static async Task<ListResult> ListAsync(string host, int port,
        CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        var r = Parse<ListResult>(await RunAsync(host, port, "list", ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("list başarısız"));
        return r;
    }

    /// <summary>Alan adını ajana gönderilmeden önce doğrular.</summary>
    private static void CheckDomain(string domain)
    {
        // Ajan da domain'i denetler; domain shell ya da SSH argümanı olarak
        // kullanıldığı için burada da reddedilir.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                domain, @"^[a-z0-9]([a-z0-9.-]{0,251}[a-z0-9])?$"))
            throw new ArgumentException(ObnoTra.Services.L10n.T("Geçersiz alan adı: ") + domain);
    }
    public static async Task<Grant> GrantAsync(string host, int port,
        string domain, CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        CheckDomain(domain);
        // The domain has passed CheckDomain; PublicKeyLine is appended unquoted after it as the
        // rest of the command line.
        var r = Parse<Grant>(await RunAsync(host, port, "grant " + domain + " " +
                PublicKeyLine, ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("grant başarısız"));
        return r;
    }
    public static async Task RevokeAsync(string host, int port,
        string domain, CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        // For example, "Example.com" is rejected because it has capitals, while "a" and
        // "shop.example.com" pass. The pattern allows 1 to 253 lowercase letters, digits, dots or
        // hyphens, starting and ending with a letter or digit.
        CheckDomain(domain);
        var r = Parse<Simple>(await RunAsync(host, port, "revoke " + domain, ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("revoke başarısız"));
    }
    public static async Task<int> RevokeAllAsync(string host, int port,
        CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        // Takes no domain, so there is nothing to validate before the call.
        var r = Parse<Simple>(await RunAsync(host, port, "revoke-all", ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("revoke-all başarısız"));
        return r.Revoked;
    }

    // ---- kokpit komutları ----

    /// <summary>Ajan sürümü kokpit komutlarını destekliyor mu (1.3+)?</summary>
    public static bool SupportsCockpit(string agentVersion)
        => Version.TryParse(agentVersion, out var v) && v >= Version.Parse(CockpitAgentVersion);
    /// <summary>
    /// Version comparison is numeric: "1.10" counts as at least 1.3, "1.2.9" does not, and text
    /// that does not parse gives false.
    /// </summary>
    public const string CockpitAgentVersion = "1.3";
    public static async Task<Status> StatusAsync(string host, int port, string domain,
        CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        CheckDomain(domain);
        // du/find büyük sitelerde uzun sürebilir: SSH tarafına 2 dk.
        var r = Parse<Status>(await RunAsync(host, port, "status " + domain, ct, log,
                timeout: TimeSpan.FromMinutes(2)));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("status başarısız"));
        return r;
    }
    public static async Task<LogTail> LogAsync(string host, int port, string domain, int lines,
        CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        CheckDomain(domain);
        // The line count is clamped: 0 becomes 1 and 5000 becomes 1000.
        var r = Parse<LogTail>(await RunAsync(host, port,
            $"log {domain} {Math.Clamp(lines, 1, 1000)}", ct, log));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("log başarısız"));
        return r;
    }
    public static async Task<DbDump> DbDumpAsync(string host, int port, string domain,
        string database, CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        CheckDomain(domain);
        // Accepts 1 to 64 ASCII letters, digits or underscores, so a name with a dot, hyphen or
        // space throws before any SSH call.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                database, @"^[A-Za-z0-9_]{1,64}$"))
            throw new ArgumentException(ObnoTra.Services.L10n.T("Geçersiz veritabanı adı: ") + database);
        // mysqldump uzun sürebilir — SSH tarafı 30 dk
        var r = Parse<DbDump>(await RunAsync(host, port, $"dbdump {domain} {database}", ct, log,
                timeout: TimeSpan.FromMinutes(30)));
        if (!r.Ok) throw new IOException(r.Error ?? ObnoTra.Services.L10n.T("dbdump başarısız"));
        return r;
    }

    /// <summary>Panel girdisini kalıcı siteye çevirip kaydeder.
    /// SFTP → anahtar modu (sunucu ajan anahtarı), FTP → sifreli parola.
    /// Aynı source+key varsa onu günceller (yinelenmez).</summary>
    public static ObnoTra.Models.Site Apply(SiteStore store, string panelHost,
        int panelPort, string panel, SiteEntry entry, Grant g,
        ObnoTra.Models.SiteFolder folder)
    {
        // The source key is "host|domain", for example "srv1|a.com". The search covers every site
        // in the store, so a re-import updates a site even if it was moved to another folder.
        var key = $"{panelHost}|{entry.Domain}";
        // Any protocol string other than exactly "sftp" maps to FTP.
        var protocol = g.Protocol == "sftp"
            ? ObnoTra.Models.Protocol.Sftp : ObnoTra.Models.Protocol.Ftp;
        var existing = store.Root.AllSites().FirstOrDefault(
            s => s.Source == "panel" && s.SourceKey == key);
        var site = existing ?? new ObnoTra.Models.Site
        {
            Source = "panel", SourceKey = key,
        };
        site.Name = entry.Domain;
        site.Host = panelHost;
        // SFTP reuses the panel's SSH port. For FTP, the granted port is used if positive; if the
        // grant reports 0, DefaultPort(Ftp) is used.
        site.Port = protocol == ObnoTra.Models.Protocol.Sftp
            ? panelPort : g.Port > 0 ? g.Port
                : ObnoTra.Models.Site.DefaultPort(protocol);
        site.Protocol = protocol;
        site.Username = g.User;
        site.RemotePath = g.Path;
        // Only one credential is kept: the key path for SFTP, or the protected password for FTP,
        // with the other cleared.
        if (protocol == ObnoTra.Models.Protocol.Sftp)
        {
            site.PrivateKeyFile = PrivateKeyPath;
            site.PasswordProtected = null;
        }
        else
        {
            site.PrivateKeyFile = null;
            site.PasswordProtected = ObnoTra.Services.Secrets.Protect(g.Password!);
        }
        site.Notes = string.Format(ObnoTra.Services.L10n.T(
            "{0} paneli · obnotra-agent · {1:yyyy-MM-dd}"), panel, DateTime.Now);
        // Only new sites are added to the given folder; an existing site is changed in place and
        // keeps its folder.
        if (existing is null) folder.Sites.Add(site);
        return site;
    }
}
