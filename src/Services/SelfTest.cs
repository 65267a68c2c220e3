/*
 * Runs two headless end-to-end checks from command-line arguments and returns a process exit code.
 * RunPanelAsync asks a hosting panel API for its sites, obtains an FTP grant for the first site
 * twice, connects over explicit FTPS with the second grant, revokes it and checks that login then
 * fails. RunAsync connects to one remote endpoint, lists a folder and downloads one small file;
 * with --write it also creates, uploads, round-trips, renames, chmods and recursively deletes.
 * Both methods collect timestamped lines through a local W helper and write the masked log to a
 * file in AppPaths.LogDir.
 */
using System.IO;
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services.Panels;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Headless uçtan uca test: obnoTra.exe --test &lt;protokol&gt; host port user pass [remoteDir] [--write].
/// Bağlanır, LIST, (varsa) bir dosyayı indirir ve boyutu doğrular; --write senaryosunda yükler, yeniden
/// adlar ve siler. Sonuç günlük klasöründeki selftest.log'a yazılır. GUI yok.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Galnozo Panel uçtan uca testi: --panel-test &lt;directadmin|cpanel|whm|plesk&gt; host port kullanıcı
    /// anahtarDosyası [--http|--accept-cert] [--ftp-port N]. Siteleri listeler, özel FTP grant'ı açar
    /// (bir de ikinciyi — yenileme/idempotency), grant ile bir FTPS bağlantısı dener, geri alır.
    /// </summary>
    public static async Task<int> RunPanelAsync(string[] args)
    {
        // The whole run is buffered in memory and written once at the end, so the log file only
        // appears after the test finishes or fails.
        var log = new StringBuilder();
        var ct = CancellationToken.None;
        string outFile = Path.Combine(AppPaths.LogDir, "paneltest.log");
        // Each line gets a culture-invariant HH:mm:ss.fff timestamp, so the output reads the same
        // on any locale.
        void W(string s) => log.AppendLine($"{DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} {s}");
        // Exit codes: 0 when every check passed, 1 for a bad argument or any uncaught exception, 2
        // when the FTPS check failed or login still worked after revoke, 3 when the panel returned
        // no sites.
        int rc = 0;
        try
        {
            // Six arguments are needed because args[0] is the switch itself, followed by panel
            // type, host, port, user and key file.
            if (args.Length < 6)
                throw new ArgumentException("kullanım: --panel-test <directadmin|cpanel|whm|plesk> host port user anahtarDosyası [--http] [--accept-cert] [--ftp-port N]");
            // "da" is accepted as a short alias; any other unknown type throws and ends the run
            // with rc 1.
            var kind = args[1].ToLowerInvariant() switch
            {
                "directadmin" or "da" => PanelApiKind.DirectAdmin,
                "cpanel"              => PanelApiKind.CPanel,
                "whm"                 => PanelApiKind.Whm,
                "plesk"               => PanelApiKind.Plesk,
                _ => throw new ArgumentException("panel türü"),
            };
            // The API secret is read from a file rather than from the command line, and it is
            // trimmed so that a trailing newline does not become part of it.
            string secret = File.ReadAllText(args[5]).Trim();
            // HTTPS is used unless --http is present. The FTP port is 21 unless --ftp-port is
            // followed by a value: "--ftp-port 2121" gives 2121, while a trailing "--ftp-port"
            // with nothing after it leaves 21. A non-numeric port makes int.Parse throw, and the
            // outer catch turns that into rc 1.
            var conn = new PanelApiConnection(kind, args[2], int.Parse(args[3]), args[4], secret,
                Https: !args.Contains("--http"), AcceptAnyCertificate: args.Contains("--accept-cert"),
                FtpPort: Array.IndexOf(args, "--ftp-port") is var fi && fi >= 0 && fi + 1 < args.Length
                    ? int.Parse(args[fi + 1]) : 21);

            // The panel API's own log callback feeds the same buffer, prefixed with its level.
            using var api = PanelApi.Create(conn, (lvl, m) => W($"[{lvl}] {m}"));
            // Only the length of the secret is logged, never its text.
            W($"== {kind} {conn.BaseUrl} {conn.Username} (anahtar {secret.Length} kr, dosyadan)");
            W("test: " + await api.TestAsync(ct));
            var sites = await api.ListSitesAsync(ct);
            W($"siteler ({sites.Count}): " + string.Join(", ", sites.Select(s => $"{s.Domain} [{s.Owner}] {s.DocRoot}")));
            // An empty site list is its own outcome (rc 3) and skips the grant, connect and revoke
            // steps.
            if (sites.Count == 0) { W("site yok; bitti"); rc = 3; }
            else
            {
                // Only the first listed site is exercised.
                var site = sites[0];
                var grant = await api.EnsureFtpAccountAsync(site, ct);
                W($"grant: {grant.Protocol} {grant.User}@{grant.Host}:{grant.Port} path={grant.Path} parola={grant.Password.Length} kr");
                // İdempotency / yenileme: ikinci çağrı yeni bir rastgele parola üretmeli ve devam etmeli.
                var grant2 = await api.EnsureFtpAccountAsync(site, ct);
                // The result of the password comparison is only logged and does not change rc.
                W("grant2 (yenileme): parola değişti=" + (grant2.Password != grant.Password));

                // The site is built from the second grant, since that grant is the current one
                // after renewal; its password is passed separately to the factory.
                var secureSite = new Site
                {
                    Name = site.Domain, Protocol = Protocol.FtpsExplicit, Host = grant2.Host, Port = grant2.Port,
                    Username = grant2.User, RemotePath = grant2.Path, AcceptAnyCertificate = conn.AcceptAnyCertificate,
                };
                // A connection failure is caught here so that the revoke below still runs; the
                // failure sets rc 2.
                try
                {
                    await using var client = RemoteClientFactory.Create(secureSite, grant2.Password);
                    // Log lines containing "PASS" are dropped, so the login command's password
                    // line is not recorded.
                    client.Log += (lvl, m) => { if (!m.Contains("PASS")) W($"  [{lvl}] {m}"); };
                    await client.ConnectAsync(ct);
                    // Only the first eight names are logged, while the count covers every entry.
                    var ls = await client.ListAsync(grant2.Path, ct);
                    W($"FTPS bağlantı OK: {grant2.Path} → {ls.Count} öğe: " + string.Join(", ", ls.Take(8).Select(e => e.Name)));
                }
                catch (Exception ex) { W("FTPS bağlantı HATA: " + ex.Message); rc = 2; }

                // This runs whether or not the FTPS step succeeded; if revoke itself throws, the
                // outer catch sets rc 1.
                await api.RevokeAsync(site, ct);
                W("revoke ok");
                // Geri alındıktan sonra aynı hesapla giriş reddedilmeli.
                try
                {
                    // The same site and password are reused, so a successful ConnectAsync means
                    // the account still works and sets rc 2; any exception counts as the expected
                    // rejection.
                    await using var client = RemoteClientFactory.Create(secureSite, grant2.Password);
                    await client.ConnectAsync(ct);
                    W("revoke sonrası hâlâ giriyor! (hesap silinmemiş)"); rc = 2;
                }
                catch { W("revoke sonrası giriş reddedildi (beklenen)"); }
            }

            W("== BİTTİ rc=" + rc);
        }
        catch (Exception ex) { W("== HATA: " + ex.Message); rc = 1; }
        // The text passes through SessionSecretMask.MaskAll before it is written to the file.
        File.WriteAllText(outFile, SessionSecretMask.MaskAll(log.ToString()));
        Console.WriteLine(log.ToString());
        return rc;
    }

    public static async Task<int> RunAsync(string[] args)
    {
        var log = new StringBuilder();
        var ct = CancellationToken.None;
        string outFile = Path.Combine(AppPaths.LogDir, "selftest.log");
        void W(string s) => log.AppendLine($"{DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} {s}");
        int rc = 0;
        try
        {
            // The six required arguments are the switch, protocol, host, port, user and password.
            if (args.Length < 6)
                throw new ArgumentException("kullanım: --test <ftp|ftps|sftp|webdav|webdavs|http|https|s3|s3s|azure|azures> host port user pass [remoteDir] [--write] [--bucket B] [--region R] [--path-style]");
            string proto = args[1].ToLowerInvariant();
            // An unrecognised protocol falls back to plain FTP instead of throwing. "s3s",
            // "azures", "webdavs" and "https" map to the same protocol as their plain forms and
            // differ only through UseTls below; "ftpsi" selects implicit FTPS.
            var type = proto switch
            {
                "sftp" => Protocol.Sftp,
                "s3" or "s3s" => Protocol.S3,
                "azure" or "azures" => Protocol.AzureBlob,
                "ftps" => Protocol.FtpsExplicit,
                "ftpsi" => Protocol.FtpsImplicit,
                "webdav" or "webdavs" => Protocol.WebDav,
                "http" or "https" => Protocol.Http,
                _ => Protocol.Ftp,
            };
            var site = new Site
            {
                Name = "test", Protocol = type, Host = args[2], Port = int.Parse(args[3]),
                Username = args[4], UseTls = proto is "webdavs" or "https" or "s3s" or "azures",
            };
            // --container and --path-style are read only for Azure and the bucket and region
            // options only for S3, while --accept-cert applies to every protocol.
            if (type == Protocol.AzureBlob)
            {
                int ci = Array.IndexOf(args, "--container");
                if (ci >= 0 && ci + 1 < args.Length) site.AzureContainer = args[ci + 1];
                site.S3PathStyle = args.Contains("--path-style");
            }
            site.AcceptAnyCertificate = args.Contains("--accept-cert");
            if (type == Protocol.S3)
            {
                int bi = Array.IndexOf(args, "--bucket");
                if (bi >= 0 && bi + 1 < args.Length) site.S3Bucket = args[bi + 1];
                int ri = Array.IndexOf(args, "--region");
                if (ri >= 0 && ri + 1 < args.Length) site.S3Region = args[ri + 1];
                site.S3PathStyle = args.Contains("--path-style");
            }
            string pass = args[5];
            // args[6] is taken as the remote folder only when it does not start with "--", so
            // "--write" in that position leaves the folder at "/".
            string remoteDir = args.Length > 6 && !args[6].StartsWith("--") ? args[6] : "/";
            bool write = args.Contains("--write");

            // The client is disposed when the try block is left, including on an exception.
            await using var client = RemoteClientFactory.Create(site, pass);
            client.Log += (lvl, m) => W($"[{lvl}] {m}");

            W($"== {type} {site.Host}:{site.Port} {site.Username} dir={remoteDir} write={write}");
            await client.ConnectAsync(ct);
            string pwd = await client.GetWorkingDirectoryAsync(ct);
            W("pwd=" + pwd);

            // Only the first 15 entries are printed, while the count covers all of them.
            var ls = await client.ListAsync(remoteDir, ct);
            W($"LIST {remoteDir}: {ls.Count} öğe");
            foreach (var e in ls.Take(15))
                W($"   {(e.IsDirectory ? "d" : "-")} {e.Permissions,-10} {e.Size,10} {e.Modified:yyyy-MM-dd HH:mm} {e.Name}");

            // İndirme testi: ilk küçük dosya
            var file = ls.FirstOrDefault(e => !e.IsDirectory && e.Size > 0 && e.Size < 5_000_000
                                              && !RemotePath.IsUnsafeName(e.Name));
            // The download candidate is the first non-directory entry of 1 to 4,999,999 bytes
            // whose name RemotePath.IsUnsafeName does not reject; the name is appended to a local
            // temp path.
            if (file != null)
            {
                string tmp = Path.Combine(Path.GetTempPath(), "galnozo-selftest-" + file.Name);
                // Holds the last reported percentage, which is shown in the GET line.
                double last = 0;
                await LocalStaging.DownloadDirectAsync(client, file.FullPath, tmp,
                    new Progress<TransferProgress>(p => last = p.Percent), ct);
                // Success means the local length equals the listed size, for example 1200 listed
                // and 1200 received gives OK. A mismatch sets rc 2, but the run continues.
                long got = new FileInfo(tmp).Length;
                W($"GET {file.FullPath} -> {got} bayt (beklenen {file.Size}) son%={last:0}  {(got == file.Size ? "OK" : "BOYUT FARKLI")}");
                if (got != file.Size) rc = 2;
                File.Delete(tmp);
            }
            else W("indirilecek dosya yok");

            if (write)
            {
                // A timestamp to the second keeps repeated runs from colliding on the same name.
                string name = "galnozo-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".bin";
                string localUp = Path.Combine(Path.GetTempPath(), name);
                // The Turkish letters make the round-trip below check that UTF-8 survives the
                // transfer; the file is written without a BOM.
                string content = "obnoTra self-test " + DateTime.Now + "\nTürkçe karakter: şğüıöç\n";
                File.WriteAllText(localUp, content, new System.Text.UTF8Encoding(false));

                // Everything is placed in one subfolder, so a single recursive delete at the end
                // removes it all.
                string dir = RemotePath.Combine(remoteDir, "galnozo-test-dir");
                await client.CreateDirectoryAsync(dir, ct);
                string rp = RemotePath.Combine(dir, name);
                await RemoteWriteLocks.UploadLockedAsync(client, localUp, rp, null, ct);
                // Existence and remote size are logged next to the local length but are not
                // compared for rc.
                W($"PUT {rp}: exists={await client.FileExistsAsync(rp, ct)} size={await client.GetFileSizeAsync(rp, ct)} (yerel {new FileInfo(localUp).Length})");

                // Round-trip: aynı içeriği tekrar indir ve karşılaştır (Türkçe karakter/encoding dahil)
                string back = localUp + ".back";
                // The file is downloaded again and its text compared with the original; the result
                // is only logged.
                await LocalStaging.DownloadDirectAsync(client, rp, back, null, ct);
                W("round-trip içerik " + (File.ReadAllText(back) == content ? "AYNI" : "FARKLI!"));

                string rp2 = RemotePath.Combine(dir, "renamed-" + name);
                await client.RenameAsync(rp, rp2, ct);
                W("RENAME ok exists(new)=" + await client.FileExistsAsync(rp2, ct));

                // 420 decimal equals octal 0644 (rw-r--r--); a failure is logged and leaves rc
                // unchanged.
                try { await client.ChmodAsync(rp2, 420, ct); W("CHMOD 644 ok"); } // 0644 = 420
                catch (Exception ex) { W("CHMOD desteklenmiyor/başarısız: " + ex.Message); }

                // The folder is listed again to show permissions after the chmod attempt.
                var stated = await client.ListAsync(dir, ct);
                W("LIST " + dir + ": " + string.Join(", ", stated.Select(e => e.Name + "[" + e.Permissions + "]")));

                // The folder is removed together with the renamed file inside it, and then the
                // folder's existence is logged.
                await client.DeleteDirectoryAsync(dir, ct);
                W("RMDIR -r ok; dir exists=" + await client.FileExistsAsync(dir, ct));

                File.Delete(localUp); File.Delete(back);
            }

            // The explicit disconnect happens only on the success path; an exception skips
            // straight to the catch.
            await client.DisconnectAsync();
            // rc is still 0 here unless a downloaded size differed from the listed size.
            W("== BİTTİ rc=" + rc);
        }
        catch (Exception ex) { W("== HATA: " + ex); rc = 1; }
        // Kimlik bilgisi bu dosyaya düşmesin.
        File.WriteAllText(outFile, SessionSecretMask.MaskAll(log.ToString()));
        return rc;
    }
}
