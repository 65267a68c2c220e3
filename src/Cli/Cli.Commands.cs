/*
 * Implements the headless subcommands that list, download, upload, roll back, scan and record host
 * trust, plus the helpers they share. Most commands parse an address with ParseUrl, open a client
 * with ConnectAsync and release it through await using. Trust state lives in App.Settings.
 * LoadKnown merges KnownFile into those settings, and SaveKnown writes single entries back to the
 * file. ParseJump keeps bastion sites and passwords in static dictionaries that the JumpHost
 * callbacks read. TrustAsync installs its prompt callbacks before connecting and persists
 * approvals only after the connection succeeds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Scan;

namespace ObnoTra.Cli;

/// <summary>
/// Headless mode: the same engine as the GUI, driven from a terminal for
/// scripts and release automation. Secrets are given via environment
/// variables only, never via arguments (shell history and process listings
/// leak them).
/// </summary>
public static partial class Cli
{
    /// <summary>
    /// Builds the bastion Site for endpoint 1 or 2 from the --jump family of options. It returns
    /// null when --jump is absent, and in that case any other jump option is a usage error.
    /// </summary>
    private static Site? ParseJump(Args a, int which, Protocol proto)
    {
        // For endpoint 2 a "2" is appended, so "--jump-key" becomes "--jump-key2".
        string N(string name) => which == 1 ? name : name + "2";

        string? jump = a.Opt(N("--jump"));
        string? jumpKey = a.Opt(N("--jump-key"));
        bool jumpAgent = a.Flag(N("--jump-agent"));
        string? jumpHostKey = a.Opt(N("--jump-host-key"));
        // The second password option puts the "2" before "-env", so it cannot be built with N.
        string? passwordEnv = a.Opt(which == 1 ? "--jump-password-env" : "--jump-password2-env");
        if (jump == null)
        {
            if (jumpKey != null || jumpAgent || jumpHostKey != null || passwordEnv != null)
                throw new UsageException(string.Format(L10n.T("{0} olmadan atlama sunucusu seçenekleri kullanılamaz."), N("--jump")));
            return null;
        }
        if (proto != Protocol.Sftp)
            throw new UsageException(L10n.T("--jump yalnız sftp:// adresleriyle kullanılır."));
        if (jump.Contains("://") || jump.Contains('/'))
            throw new UsageException(L10n.T("--jump biçimi: kullanıcı@sunucu[:port]"));
        if (!Uri.TryCreate("ssh://" + jump, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host) || string.IsNullOrEmpty(uri.UserInfo))
            throw new UsageException(L10n.T("--jump biçimi: kullanıcı@sunucu[:port]"));
        // UserInfo arrives escaped. A colon left after unescaping means a "user:password" form,
        // which is refused.
        string user = Uri.UnescapeDataString(uri.UserInfo);
        if (user.Contains(':'))
            throw new UsageException(L10n.T("--jump adresinde parola kabul edilmez; OBNOTRA_JUMP_PASSWORD kullanın."));

        var site = new Site
        {
            Name = "jump:" + uri.Host,
            Protocol = Protocol.Sftp,
            Host = uri.DnsSafeHost,
            Username = user,
            Port = uri.IsDefaultPort || uri.Port <= 0 ? 22 : uri.Port,
        };
        // Key and agent authentication exclude each other. The key file must exist, and it is
        // stored as an absolute path.
        if (jumpKey != null)
        {
            if (jumpAgent)
                throw new UsageException(L10n.T("--jump-agent ile --jump-key birlikte kullanılamaz."));
            if (!File.Exists(jumpKey))
                throw new UsageException(L10n.T("Anahtar dosyası bulunamadı:") + " " + jumpKey);
            site.PrivateKeyFile = Path.GetFullPath(jumpKey);
        }
        if (jumpAgent)
        {
            site.SshAgent = true;
            // This reads the shared --agent-source option rather than a per-endpoint one; a
            // missing or unrecognised value falls back to Auto.
            site.SshAgentSource = a.Opt("--agent-source")?.ToLowerInvariant() switch
            {
                "openssh" => SshAgentSource.OpenSsh,
                "pageant" => SshAgentSource.Pageant,
                _ => SshAgentSource.Auto,
            };
        }
        // The pin is keyed by the bastion's own trust id, computed with no further bastion.
        if (jumpHostKey != null)
            PinExplicit(HostKeyTrust.IdFor(site, null), jumpHostKey);

        string? password = Environment.GetEnvironmentVariable(
            passwordEnv ?? (which == 1 ? "OBNOTRA_JUMP_PASSWORD" : "OBNOTRA_JUMP_PASSWORD2"));
        // An explicitly named variable that is unset is an error only when neither a key nor the
        // agent is configured; otherwise the password becomes an empty string.
        if (passwordEnv != null && password == null && jumpKey == null && !jumpAgent)
            throw new UsageException(L10n.T("Parola ortam değişkeni tanımlı değil:") + " " + passwordEnv);
        // Both dictionaries keep every registered bastion, so the callbacks set on each call still
        // resolve jump sites registered earlier.
        _passwords[site] = password ?? "";
        _jumpSites[site.Id] = site;
        JumpHost.Lookup = id => _jumpSites.GetValueOrDefault(id);
        JumpHost.Password = s => _passwords.GetValueOrDefault(s, "");
        return site;
    }

    /// <summary>
    /// Persists a rotated cloud refresh token to the --token-file registered for siteId. Failures
    /// are logged rather than thrown, so the running command continues.
    /// </summary>
    private static void OnTokenRotated(Guid siteId, string? previous, string token)
    {
        if (_tokenFiles.TryGetValue(siteId, out var tokenFile))
        {
            try
            {
                // Write to a private temp file first, then replace atomically.
                string tmp = tokenFile + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)) + ".tmp";
                try
                {
                    // CreateNew makes the open fail if the temp name already exists. On Unix the
                    // file is created readable and writable by the owner only.
                    var options = new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        Share = FileShare.None,
                    };
                    if (!OperatingSystem.IsWindows())
                        options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    using (var writer = new StreamWriter(new FileStream(tmp, options)))
                        writer.Write(token + "\n");
                    // The move overwrites the existing token file. The token is written with a
                    // trailing newline.
                    File.Move(tmp, tokenFile, true);
                }
                finally
                {
                    // Removes the temp file only when the move did not happen. Errors from the
                    // delete are swallowed so they cannot hide the original exception.
                    try
                    {
                        if (File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    catch { }
                }
                Log(LogLevel.Info, L10n.T("Yenilenen refresh token token dosyasına yazıldı."));
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, L10n.T("Yenilenen refresh token dosyaya yazılamadı; sonraki çalıştırma yeniden yetki isteyebilir:") + " " + ex.Message);
            }
        }
        else
        {
            // With no token file registered the new token is not saved anywhere; only a warning is
            // printed.
            Log(LogLevel.Warn, L10n.T("Bulut refresh token'ı yenilendi; eski token (Box'ta) artık geçersiz. Kalıcı kullanım için --token-file DOSYA verin."));
        }
    }

    /// <summary>
    /// Returns an empty string when the default variable is unset. A variable named through the
    /// option that is unset is a usage error.
    /// </summary>
    private static string PasswordFromEnv(Args a, int which)
    {
        string? envName = a.Opt(which == 1 ? "--password-env" : "--password2-env");
        string? value = Environment.GetEnvironmentVariable(
            envName ?? (which == 1 ? "OBNOTRA_PASSWORD" : "OBNOTRA_PASSWORD2"));
        if (envName != null && value == null)
            throw new UsageException(L10n.T("Parola ortam değişkeni tanımlı değil:") + " " + envName);
        return value ?? "";
    }

    /// <summary>
    /// TryAdd lets entries already present in App.Settings win over those in the file, and strict
    /// entries are added only once. A read or parse failure is logged, leaving whatever was merged
    /// up to that point.
    /// </summary>
    private static void LoadKnown()
    {
        try
        {
            if (!File.Exists(KnownFile))
                return;
            // A JSON null literal deserialises to null, which becomes an empty Known.
            var known = JsonSerializer.Deserialize<Known>(File.ReadAllText(KnownFile)) ?? new Known();
            foreach (var (host, hostKey) in known.HostKeys)
                App.Settings.KnownHostKeys.TryAdd(host, hostKey);
            foreach (var (host, cert) in known.Certificates)
                App.Settings.TrustedCertificates.TryAdd(host, cert);
            foreach (var strict in known.StrictHostKeys ?? new List<string>())
                if (!App.Settings.StrictHostKeys.Contains(strict))
                    App.Settings.StrictHostKeys.Add(strict);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warn, L10n.T("Güvenilen sunucular dosyası okunamadı:") + " " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces any rule stored for id with this fingerprint and marks it strict, in App.Settings
    /// only; KnownFile is not written.
    /// </summary>
    private static void PinExplicit(HostKeyTrust.TrustId id, string fingerprint)
    {
        // Choosing a new key is the authoritative instruction, not a hint to
        // prepend to a contradictory persisted rule.
        HostKeyTrust.Forget(App.Settings, id);
        // The prefix is optional; "SHA256:abc" is stored as "abc".
        App.Settings.KnownHostKeys[id.Key] = fingerprint.StartsWith("SHA256:", StringComparison.Ordinal)
            ? fingerprint.Substring(7)
            : fingerprint;
        HostKeyTrust.MarkStrict(App.Settings, id);
    }

    /// <summary>
    /// Read-modify-write of KnownFile. An unreadable or unparsable file is treated as empty, so it
    /// is rewritten holding only the entries added from then on.
    /// </summary>
    private static void SaveKnown(string host, string? hostKey, string? cert)
    {
        Known known;
        try
        {
            known = File.Exists(KnownFile)
                ? JsonSerializer.Deserialize<Known>(File.ReadAllText(KnownFile)) ?? new Known()
                : new Known();
        }
        catch
        {
            known = new Known();
        }
        if (hostKey != null)
        {
            // Other spellings of the same endpoint are superseded by this entry.
            string? normalized = HostKeyTrust.NormalizeKey(host);
            // Removes other keys that normalise to the same value as host, so each endpoint keeps
            // one entry.
            if (normalized != null)
                foreach (var stale in known.HostKeys.Keys
                             .Where(x => x != host && HostKeyTrust.NormalizeKey(x) == normalized).ToList())
                    known.HostKeys.Remove(stale);
            known.HostKeys[host] = hostKey;
            known.StrictHostKeys ??= new List<string>();
            // Strict entries are deduplicated by normalised form, then host is added once, which
            // makes the saved key strict.
            if (normalized != null)
                known.StrictHostKeys.RemoveAll(x => HostKeyTrust.NormalizeKey(x) == normalized);
            known.StrictHostKeys.Add(host);
        }
        if (cert != null)
            known.Certificates[host] = cert;
        // Writing to a temp file and then moving it over KnownFile means a partial write never
        // replaces the existing file.
        string tmp = KnownFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(known, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, KnownFile, true);
    }

    /// <summary>
    /// Unless a pin is given with --host-key or --cert, the matching stored rule is removed first
    /// so the connection reaches the prompts. Approved identities are collected during the connect
    /// and saved afterwards.
    /// </summary>
    private static async Task<int> TrustAsync(Args a, CancellationToken ct)
    {
        var (site, _) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        // The bastion is resolved through JumpHost.Lookup, which is populated by ParseJump.
        var bastion = site.UsesJump ? JumpHost.Lookup(site.JumpSiteId!.Value) : null;
        var id = HostKeyTrust.IdFor(site, bastion);
        var key = id.Key;
        if (a.Opt("--host-key") == null)
            HostKeyTrust.Forget(App.Settings, id);
        var certKey = CertTrust.HostKey(site);
        if (a.Opt("--cert") == null)
            App.Settings.TrustedCertificates.Remove(certKey);
        var approved = new Dictionary<string, string>(StringComparer.Ordinal);
        string? seenCert = null;
        // Together these settings let unknown keys reach Prompt instead of failing the connection.
        HostKeyTrust.RejectUnknown = false;
        // The operator explicitly asked for this trust operation, so reaching
        // the first-contact prompt is intentional.
        HostKeyTrust.ExplicitTrustSession = true;
        // Approvals are keyed by HostPort, so prompts for both the target and the bastion are
        // recorded.
        HostKeyTrust.Prompt = fc =>
        {
            bool ok = Confirm($"{Clean(fc.HostPort)} {Clean(fc.KeyType)}\nSHA256:{Clean(fc.Fingerprint)}");
            if (ok)
                approved[fc.HostPort] = fc.Fingerprint;
            return ok;
        };
        // The thumbprint is recorded even if the operator declines. Accepting returns Always.
        CertTrust.Prompt = info =>
        {
            seenCert = info.Thumbprint;
            return Confirm($"{Clean(info.HostKey)}\n{Clean(info.Subject)}\n{L10n.T("Veren")}: {Clean(info.Issuer)}\n{info.NotBefore:d} – {info.NotAfter:d}\n{Clean(info.Errors)}\nSHA256: {Clean(info.Thumbprint)}") ? CertTrust.Decision.Always : CertTrust.Decision.Reject;
        };

        // If the connection fails the exception propagates and nothing is saved.
        await using var client = await ConnectAsync(site, ct);
        // A key accepted through a --host-key pin raises no prompt, so it is taken from the
        // settings in order to be persisted too.
        if (!approved.ContainsKey(key) && App.Settings.KnownHostKeys.TryGetValue(key, out var known))
            approved[key] = known;
        // Likewise a certificate accepted through its --cert pin.
        if (seenCert == null && a.Opt("--cert") != null)
            App.Settings.TrustedCertificates.TryGetValue(certKey, out seenCert);
        if (bastion != null)
        {
            var bid = HostKeyTrust.IdFor(bastion, null);
            if (App.Settings.KnownHostKeys.TryGetValue(bid.Key, out var bfp))
                approved.TryAdd(bid.Key, bfp);
        }
        // With no host key approved and no certificate shown, there is nothing to store and the
        // command succeeds.
        if (approved.Count == 0 && seenCert == null)
        {
            Out(L10n.T("Sertifika geçerli (genel sertifika yetkilisi); ayrıca güvenmeye gerek yok."));
            return 0;
        }

        // Saved only after the connection completed.
        foreach (var (k, v) in approved)
            SaveKnown(k, v, null);
        // The certificate is saved under certKey with no host key, so no strict entry is added.
        if (seenCert != null)
            SaveKnown(certKey, null, seenCert);
        Out(L10n.T("Kaydedildi:") + " " + KnownFile);
        return 0;
    }

    /// <summary>
    /// Writes the prompt to stderr so stdout carries only command output. With redirected input it
    /// always answers no.
    /// </summary>
    private static bool Confirm(string what)
    {
        // Server-supplied identity strings are cleaned before they reach the
        // terminal.
        Console.Error.WriteLine(CleanText(what));
        if (Console.IsInputRedirected)
        {
            Console.Error.WriteLine(L10n.T("Etkileşimli terminal yok; onay verilemedi. Parmak izini --host-key / --cert ile verin."));
            return false;
        }
        var prompt = L10n.T("Bu sunucuya güvenilsin mi? (e/h) ");
        Console.Error.Write(prompt);
        return HostKeyTrust.AcceptsYes(Console.ReadLine() ?? "", prompt);
    }

    /// <summary>One ls line.</summary>
    internal static string LsLine(RemoteEntry e) =>
        $"{(e.IsDirectory ? "d" : e.IsLink ? "l" : "-")} {(e.IsDirectory ? "" : e.Size.ToString()),12} {e.Modified:yyyy-MM-dd HH:mm} {Clean(e.Name)}";

    /// <summary>
    /// Directories come first because false sorts before true, then names sort case-insensitively.
    /// Each line is formatted by LsLine.
    /// </summary>
    private static async Task<int> LsAsync(Args a, CancellationToken ct)
    {
        var (site, path) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        await using var client = await ConnectAsync(site, ct);
        var entries = (await client.ListAsync(path, ct))
            .OrderBy(x => !x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
            Out(LsLine(e));
        return 0;
    }

    /// <summary>
    /// With -r the work goes to TreeCopyAsync as a download; otherwise any tree-only flags are
    /// rejected.
    /// </summary>
    private static async Task<int> GetAsync(Args a, CancellationToken ct)
    {
        if (a.Flag("-r"))
            return await TreeCopyAsync(a, false, ct);
        RejectTreeFlagsWithoutR(a, "get");
        var (site, path) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        var local = a.Need(2, "YEREL_DOSYA");
        // A directory target is safe only with an explicitly chosen safe leaf.
        if (Directory.Exists(local))
        {
            // The remote leaf name becomes the local file name; for example path "/a/x.txt" with
            // local "dl" gives "dl/x.txt" once Validate accepts it.
            var leaf = ObnoTra.Services.Remote.RemotePath.Name(path);
            if (LocalPathSafety.IsUnsafeName(leaf))
                throw new UsageException(L10n.T("Güvenli olmayan uzak ad; yerel dosya adını açıkça verin:") + " " + leaf);
            local = LocalPathSafety.Validate(local, Path.Combine(local, leaf), out var why)
                ?? throw new UsageException(L10n.T("Yerel hedef reddedildi:") + " " + why);
        }

        // The connection opens only after all arguments are validated, so bad input fails before
        // any network use.
        await using var client = await ConnectAsync(site, ct);
        await LocalStaging.DownloadAsync(client, path, local, null, ct);
        Out(local);
        return 0;
    }

    /// <summary>
    /// Uploads one local file; -r goes to TreeCopyAsync, and a directory without -r is refused.
    /// </summary>
    private static async Task<int> PutAsync(Args a, CancellationToken ct)
    {
        if (a.Flag("-r"))
            return await TreeCopyAsync(a, true, ct);
        RejectTreeFlagsWithoutR(a, "put");
        var local = a.Need(1, "YEREL_DOSYA");
        if (Directory.Exists(local))
            throw new UsageException(L10n.T("Bu bir klasör; klasörü yüklemek için put -r kullanın:") + " " + local);
        if (!File.Exists(local))
            throw new UsageException(L10n.T("Dosya bulunamadı:") + " " + local);
        var (site, path) = ParseUrl(a.Need(2, "ADRES"), a, 1);
        // A trailing slash means a target directory; remote "/www/" with local "a.txt" becomes
        // "/www/a.txt".
        if (path.EndsWith('/'))
            path += Path.GetFileName(local);
        if (UploadPolicy.HasCommandBreak(path)) throw new UsageException(L10n.T("Uzak yolda satır sonu/NUL olamaz."));
        // This turns off SafeUpload in the process-wide settings for the rest of this run.
        if (a.Flag("--no-safe-upload"))
            App.Settings.SafeUpload = false;
        await using var c = await ConnectAsync(site, ct);
        await RemoteWriteLocks.UploadLockedAsync(c, local, path, null, ct);
        Out(path);
        return 0;
    }

    /// <summary>
    /// With --list, prints each history entry with its id, local time, item count, source and up to
    /// 8 characters of the git commit. Otherwise it rolls back the entry given by --id. On a
    /// PublishException it exits with 2 if the site was left unchanged, otherwise 3.
    /// </summary>
    private static async Task<int> RollbackAsync(Args a, CancellationToken ct)
    {
        var (site, remote) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        await using var c = await ConnectAsync(site, ct);
        var pub = new SafePublisher(c, Log);
        if (a.Flag("--list"))
        {
            foreach (var m in await pub.HistoryAsync(remote, ct))
                Out($"{m.Id}  {m.TimeUtc.ToLocalTime():g}  {m.Items.Count}  {m.Source}{(m.GitCommit != null ? " " + m.GitCommit.Substring(0, Math.Min(8, m.GitCommit.Length)) : "")}");
            return 0;
        }
        try
        {
            var m = await pub.RollbackAsync(remote, a.Opt("--id"), ct);
            Out(string.Format(L10n.T("Geri alındı: {0} ({1} dosya)."), m.RollbackOf, m.Items.Count));
            return 0;
        }
        catch (PublishException ex)
        {
            Log(LogLevel.Error, ex.Message);
            return ex.SiteUnchanged ? 2 : 3;
        }
    }

    private static async Task<int> ScanAsync(Args a, CancellationToken ct)
    {
        var (site, path) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        await using var c = await ConnectAsync(site, ct);
        string? siteUrl = a.Opt("--site-url");
        // The HTTP helper exists only when a site URL is given or the WordPress checks are on;
        // when it is null, using skips disposal.
        using var web = siteUrl != null || !a.Flag("--no-wordpress") ? new HttpScanWeb() : null;
        var opts = new ScanOptions
        {
            Content = !a.Flag("--no-content"),
            WordPress = !a.Flag("--no-wordpress"),
            SiteUrl = siteUrl,
        };
        var report = await new SiteScanner(c, web, Log)
            .ScanAsync(path, opts, ct, null);
        // Findings are printed from the highest severity down.
        foreach (var f in report.Findings.OrderByDescending(x => x.Severity))
            OutLines($"[{Clean(f.Severity.ToString())}] {Clean(f.Title)} — {Clean(f.Path)}\n    {Clean(f.Detail)}\n    → {Clean(f.Advice)}");
        foreach (var note in report.Notes)
            Out("  " + note);
        Out(string.Format(L10n.T("{0} yüksek, {1} orta, {2} düşük önemde bulgu · {3} dosya listelendi, {4} dosya okundu"),
            report.Count(Severity.High),
            report.Count(Severity.Medium),
            report.Count(Severity.Low),
            report.FilesListed,
            report.FilesRead));
        // Any high-severity finding gives exit code 3, so scripts can fail on it.
        return report.Count(Severity.High) > 0 ? 3 : 0;
    }
}
