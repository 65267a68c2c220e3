/*
 * Packs a remote folder into a tar.gz on an SFTP server with an SSH command, then downloads it.
 * TryCreateAsync first runs refusal checks that need no connection (command permission, import
 * locks, jump host, protocol, path safety). It then opens an SSH client from SshFactory, probes
 * for a POSIX shell with tar and gzip, and runs the command from BuildTarCommand. Next it fetches
 * the archive over a separate IRemoteClient connection and checks the size and gzip magic. The
 * temporary remote file is deleted over SFTP and again with rm in the finally block. Every failure
 * becomes a Result with a Reason, and only cancellation propagates as an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using Renci.SshNet;

namespace ObnoTra.Services;

/// <summary>
/// Sunucuda sıkıştırıp İNDİRME (M19): "tar" komutu SUNUCUDA bir SSH oturumuyla
/// çalıştırılır; üretilen geçici arşiv SFTP bağlantısıyla İNDİRİLİR. Başarı için
/// başarı kodu, bayt sayısının tutması ve gzip sihri zorunludur; geçici arşiv
/// ardından silinir. Sunucu komutu izni kapalıysa HİÇ KOMUT ÇALIŞTIRILMAZ; sunucu
/// POSIX kabuk ve tar/gzip sunmuyorsa sonuç NoShell ile işaretlenir.
/// </summary>
public static class RemoteArchive
{
    /// <summary>
    /// Outcome of TryCreateAsync; a default instance has Ok false, so every early return only needs
    /// to set Reason and, where it applies, NoShell.
    /// </summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        /// <summary>İndirilen arşivin BAYT SAYISI.</summary>
        public long Bytes { get; init; }
        /// <summary>Sunucuda kabuk ya da tar/gzip kullanılamıyor.</summary>
        public bool NoShell { get; init; }
        public string Reason { get; init; } = "";
    }

    /// <summary>Uzak klasörü sunucuda tar.gz olarak arşivler ve yerel yola indirir.</summary>
    public static async Task<Result> TryCreateAsync(Site site, string password, string remoteDir,
        string localArchivePath, Action<LogLevel, string>? log, CancellationToken ct)
    {
        // These checks run before any connection is opened, so a refused site never reaches the
        // server.
        if (!site.AllowServerCommands) return new() { Reason = L10n.T("site için sunucu komutu izni kapalı") };
        var jumpRefusal = JumpRefusal(site);
        if (jumpRefusal is not null) return new() { Reason = jumpRefusal };
        if (site.Protocol != Protocol.Sftp)
            return new() { Reason = L10n.T("yalnız SFTP destekleniyor") };
        // Normalizing first means the hostile-character check sees the same string that is later
        // quoted into the tar command.
        var dir = RemotePath.Normalize(remoteDir);
        if (ShellQuote.IsHostile(dir))
            return new() { Reason = L10n.T("uzak yol kabul edilemez karakter içeriyor") };
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Example: "/tmp/obnotra-" (13) plus "20240101-120000" (15) plus "-" is 29 characters, so
        // Substring keeps the first 11 GUID hex digits to reach 40, and ".tar.gz" is appended.
        var remoteTmp = ($"/tmp/obnotra-{stamp}-{Guid.NewGuid():N}").Substring(0, 40) + ".tar.gz";
        SshClient? ssh = null;
        bool archiveAttempted = false;
        try
        {
            // The factory runs on the thread pool because DefaultSsh may open and decrypt a key
            // file synchronously.
            ssh = await Task.Run(() => SshFactory(site, password), ct);
            await ssh.ConnectAsync(ct);
            // The server version string is the only Windows signal used here; a match is reported
            // as NoShell without running a command.
            if (ssh.ConnectionInfo.ServerVersion?.Contains("Windows", StringComparison.OrdinalIgnoreCase) == true)
                return new() { Reason = L10n.T("Windows SSH sunucusunda sunucu tarafı arşivleme kapalı (POSIX kabuk gerekir)"), NoShell = true };
            // The uid and marker lines are printed only if both tools are found, and
            // ProbeSucceeded demands exactly that output.
            using (var probe = ssh.CreateCommand("command -v tar >/dev/null 2>&1 && command -v gzip >/dev/null 2>&1 && id -u && printf 'obnotra-posix-ok\\n'"))
            {
                probe.CommandTimeout = TimeSpan.FromSeconds(30);
                // Task.Run's token only prevents the delegate from starting, so this registration
                // is what interrupts a probe that is already running.
                using var cancelProbe = ct.Register(() =>
                {
                    try { probe.CancelAsync(false, 500); } catch { }
                });
                var output = await Task.Run(() => probe.Execute(), ct);
                ct.ThrowIfCancellationRequested();
                // A null exit status becomes -1, so a missing status counts as a failed probe.
                if (!ProbeSucceeded(probe.ExitStatus ?? -1, output, probe.Error))
                    return new() { Reason = L10n.T("Sunucu kabuğu ve tar/gzip araçları doğrulanamadı; sunucu tarafı arşivleme kapalı."), NoShell = true };
            }
            var define = BuildTarCommand(dir, remoteTmp);
            log?.Invoke(LogLevel.Command, "SSH: " + define);
            using var cmd = ssh.CreateCommand(define);
            // Set before the command runs, so the finally block removes a partial archive even if
            // tar fails or is cancelled midway.
            archiveAttempted = true;
            cmd.CommandTimeout = TimeSpan.FromMinutes(30);
            using var reg = ct.Register(() =>
            {
                try { cmd.CancelAsync(false, 500); } catch { }
            });
            var runner = Task.Run(() => cmd.Execute());
            // If ct is cancelled, the delay task completes first, so this branch runs. The command
            // is cancelled and ThrowIfCancellationRequested turns it into an exception; a real
            // timeout returns a Result instead.
            if (await Task.WhenAny(runner, Task.Delay(TimeSpan.FromMinutes(30), ct)) != runner)
            {
                try { cmd.CancelAsync(false, 500); } catch { }
                ct.ThrowIfCancellationRequested();
                return new() { Reason = L10n.T("arşivleme zaman aşımına uğradı (30 dk)") };
            }
            // Awaiting the finished runner rethrows any exception from Execute into the catch
            // blocks below.
            await runner;
            if (cmd.ExitStatus != 0)
            {
                var reason = (cmd.Error ?? "").Trim();
                // These stderr phrases are treated as signs that the server offers no usable
                // shell, and they set NoShell rather than just a failure.
                var unavailable = reason.Contains("not available", StringComparison.OrdinalIgnoreCase) ||
                    reason.Contains("This service allows sftp connections only", StringComparison.OrdinalIgnoreCase) ||
                    reason.Contains("command not found", StringComparison.OrdinalIgnoreCase);
                return new() { Reason = string.IsNullOrEmpty(reason) ? string.Format(L10n.T("tar çıkış kodu {0}"), cmd.ExitStatus) : reason, NoShell = unavailable };
            }
            // The download uses its own SFTP client; the SSH session stays open for the rm cleanup
            // in finally.
            await using IRemoteClient client = RemoteClientFactory.Create(site, password);
            await client.ConnectAsync(ct);
            var size = await client.GetFileSizeAsync(remoteTmp, ct);
            // A size of zero or below is rejected before downloading, and the same value is
            // compared with the local length afterwards.
            if (size <= 0) return new() { Reason = L10n.T("arşiv oluşmadı ya da boş") };
            try
            {
                await LocalStaging.DownloadDirectAsync(client, remoteTmp, localArchivePath, null, ct, false, null, null, true);
            }
            finally
            {
                // In finally, so the local file is passed to this call even when the download
                // throws partway.
                Motw.MarkIfSafe(null, localArchivePath, site);
            }
            // Deletion errors are ignored because the finally block tries rm on the same path.
            try { await client.DeleteFileAsync(remoteTmp, ct); } catch { }
            await client.DisconnectAsync();
            var fi = new FileInfo(localArchivePath);
            // Example: if the server reported 1048576 bytes but only 524288 arrived, the Reason
            // reads 524288/1048576 and Ok stays false.
            if (!fi.Exists || fi.Length != size)
                return new() { Reason = string.Format(L10n.T("indirilen arşiv eksik ({0}/{1} bayt)"), fi.Length, size) };
            if (!LooksGzip(localArchivePath))
                return new() { Reason = L10n.T("indirilen dosya gzip arşivi değil") };
            return new() { Ok = true, Bytes = fi.Length };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed Result, so callers can
            // tell a cancel from an error.
            throw;
        }
        catch (Exception ex)
        {
            // Exception text may contain session secrets, so it is masked before it becomes the
            // Reason.
            return new() { Reason = SessionSecretMask.MaskAll(ex.Message) };
        }
        finally
        {
            try
            {
                // rm -f succeeds even if the SFTP delete already removed the file, and the command
                // is skipped when tar never ran.
                if (archiveAttempted && ssh?.IsConnected == true)
                {
                    using var rm = ssh.CreateCommand("rm -f -- " + ShellQuote.Arg(remoteTmp));
                    rm.CommandTimeout = TimeSpan.FromSeconds(30);
                    rm.Execute();
                }
            }
            catch { }
            if (ssh is not null) await CompressedUpload.CloseSshAsync(ssh, true);
        }
    }

    /// <summary>Kabuk yoklaması: çıkış kodu 0, stderr boş ve çıktı yalnız kullanıcı kimliği
    /// ile işaret satırından oluşmalı.</summary>
    internal static bool ProbeSucceeded(int exit, string output, string error)
    {
        // Output must be the whole string, for example "1000\nobnotra-posix-ok\n". Any extra
        // stdout such as a banner, or any stderr, fails the probe.
        return exit == 0 &&
            string.IsNullOrEmpty(error) &&
            Regex.IsMatch(output, @"\A[0-9]{1,10}\nobnotra-posix-ok\n\z");
    }
    /// <summary>Atlama sunucusu (ProxyJump) üzerinden sunucu komutu UYGULANMAZ.</summary>
    public static string? JumpRefusal(Site site)
    {
        // Import locks are reported before the jump host check, and a Guid.Empty JumpSiteId counts
        // as no jump host.
        return LockRefusal(site) is { } l ? l :
            site.JumpSiteId is { } j && j != Guid.Empty
                ? L10n.T("atlama sunucusu üzerinden sunucu komutu desteklenmiyor")
                : null;
    }

    /// <summary>İçe aktarılmış ve rotası ya da kimliği yeniden seçilmemiş SFTP sitesine bağlanılmaz.</summary>
    public static string? LockRefusal(Site site)
    {
        // Only SFTP sites can carry the import locks, so every other protocol passes.
        if (site.Protocol != Protocol.Sftp) return null;
        if (site.RouteNeedsSetup)
            return string.Format(L10n.T("'{0}' içe aktarıldı; kaynağında atlama sunucusu, proxy ya da komut üzerinden bağlanıyordu ve bu rota alınamadı. Doğrudan bağlanılmaz: Site Yöneticisi'nde atlama sunucusunu ya da proxy'yi yeniden seçin (parola girmek bu kilidi açmaz)."), site.Name);
        if (site.IdentityNeedsSetup)
            return string.Format(L10n.T("'{0}' içe aktarıldı ve kimliği (SSH anahtarı, agent ya da atlama sunucusu ve buna bağlı kayıtlı parola) güvenlik için temizlendi. Bağlanmadan önce Site Yöneticisi'nde parolayı, anahtarı, agent'ı ya da atlama sunucusunu yeniden seçin."), site.Name);
        return null;
    }
    /// <summary>Sunucu komutları için SSH istemcisi; kimlik, proxy ve host anahtarı güveni uygulanır.</summary>
    private static SshClient DefaultSsh(Site site, string password)
    {
        // Same refusals as TryCreateAsync, raised as typed exceptions so a factory call can't
        // bypass them.
        if (LockRefusal(site) is { } refusal)
            throw new IdentitySetupRequiredException(refusal);
        if (JumpRefusal(site) is { } j) throw new JumpHostException(j) { Permanent = true };

        var methods = new List<AuthenticationMethod>();
        // Precedence: agent first, then a key file, then a password; exactly one method is added.
        if (site.SshAgent)
        {
            var slots = SshAgentAuth.NewSlots();
            SshAgentAuth.Load(site, slots);
            methods.Add(new PrivateKeyAuthenticationMethod(site.Username, slots));
        }
        else if (!string.IsNullOrWhiteSpace(site.PrivateKeyFile))
        {
            if (!File.Exists(site.PrivateKeyFile))
                throw new IOException(L10n.T("Site anahtar dosyası bulunamadı:") + " " + site.PrivateKeyFile);
            var keyFile = SiteSecrets.OpenSiteKey(site, password, out _);
            // A user certificate in the key file that fails CheckUserCertificate aborts the
            // connection instead of being offered to the server.
            if (SshHostCa.CheckUserCertificate(keyFile, site.Username, out _) is { } certReason)
                throw new SshCertificateException(certReason);
            methods.Add(new PrivateKeyAuthenticationMethod(site.Username, keyFile));
        }
        else
            methods.Add(new PasswordAuthenticationMethod(site.Username, password ?? ""));

        var settings = App.Settings;
        // Zero or negative ports fall back to the SSH default, 22.
        var port = site.Port <= 0 ? 22 : site.Port;
        var proxy = ProxyResolver.Resolve(settings, site);
        // Only SOCKS4/4a/5 and HTTP proxies map to SSH.NET proxy types; any other resolved kind
        // connects directly.
        var useProxy = proxy is not null && proxy.Kind is ProxyKind.Socks5 or ProxyKind.Socks4 or ProxyKind.Socks4a or ProxyKind.Http;
        ConnectionInfo ci;
        if (useProxy)
        {
            var kind = proxy!.Kind;
            var pk = kind switch
            {
                ProxyKind.Socks4 or ProxyKind.Socks4a => ProxyTypes.Socks4,
                ProxyKind.Http => ProxyTypes.Http,
                _ => ProxyTypes.Socks5
            };
            ci = new ConnectionInfo(site.Host, port, site.Username, pk, proxy.Host, proxy.Port, proxy.User, proxy.Pass, methods.ToArray());
        }
        else
        {
            ci = new ConnectionInfo(site.Host, port, site.Username, methods.ToArray());
        }
        // Example: a ConnectTimeoutSec of 2 becomes 5 seconds, while 20 stays 20.
        ci.Timeout = TimeSpan.FromSeconds(Math.Max(5, App.Settings.ConnectTimeoutSec));
        SshOptions.Apply(ci, settings);
        SshHostCa.ConfigureHostKeyAlgorithms(ci, site.Host);
        // Host key algorithms are narrowed before connecting, and HostKeyReceived at 351 then
        // checks the received key against the site's trust.
        HostKeyTrust.RestrictToPreApproved(ci, HostKeyTrust.IdFor(site, null), site.Host);
        var c = new SshClient(ci);
        c.HostKeyReceived += (_, e) => HostKeyTrust.Verify(site, e, null);
        return c;
    }

    /// <summary>Tırnaklanmış yollarla tar komutu kurar; sunucu komutuna uygun olmayan yolu reddeder.</summary>
    internal static string BuildTarCommand(string remoteDir, string remoteTmp)
    {
        // Both paths are checked again here, so the command can't be built from an unchecked path
        // even when called outside TryCreateAsync.
        if (ShellQuote.IsHostile(remoteDir) || ShellQuote.IsHostile(remoteTmp))
            throw new ArgumentException(L10n.T("sunucu komutuna uygun olmayan yol"));
        // Example result: umask 077; tar -czf '/tmp/x.tar.gz' -C '/srv/www' -- . >/dev/null. umask
        // 077 keeps the archive private to the owner, -C with "." stores paths relative to the
        // folder, and "--" ends option parsing.
        return "umask 077; tar -czf " + ShellQuote.Arg(remoteTmp) +
            " -C " + ShellQuote.Arg(remoteDir) + " -- . >/dev/null";
    }

    private static bool LooksGzip(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // The check passes only if the first two bytes are the gzip magic number 1f 8b; a
            // shorter file or a read error gives false.
            return fs.ReadByte() == 0x1f && fs.ReadByte() == 0x8b;
        }
        catch { return false; }
    }

    /// <summary>SSH istemcisi üreticisi; testlerde değiştirilebilir.</summary>
    internal static Func<Site, string, SshClient> SshFactory { get; set; } = DefaultSsh;
}
