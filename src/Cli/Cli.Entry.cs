namespace ObnoTra.Cli;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

/// <summary>
/// The transferring side of the CLI: connection setup, output cleaning, the
/// sync plan executor and the command dispatch. Output goes to stdout,
/// diagnostics to stderr; the exit code is 0 on success, 1 after a bad
/// command line and 2 when the command raised or was stopped.
/// </summary>
public static partial class Cli
{
    /// <summary>Runs the given transfers on the connection and counts every
    /// file's outcome in the returned result. One failed file does not abort
    /// the run.</summary>
    internal static async Task<ExecResult> ExecTransfersAsync(
        Conn conn, SyncPlan plan, bool upload, string localRoot, string remoteRoot,
        string nameCase, CancellationToken ct)
    {
        var r = new ExecResult();
        // Directories first. Errors count per directory and are not retried.
        if (plan.MakeDirs.Count > 0)
        {
            foreach (var d in plan.MakeDirs)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (upload)
                    {
                        var rp = RemoteFor(remoteRoot, d, nameCase);
                        // A StrongBox rather than a bool, because the lambda reads yeni.Value when
                        // it runs, so a value DestructiveAsync stores in the box before calling it
                        // is visible there; a captured local copy would not carry that.
                        var yeni = new StrongBox<bool>();
                        await conn.DestructiveAsync(remoteRoot, [rp], async (cl, t) =>
                        {
                            await cl.CreateDirectoryAsync(rp, t);
                            if (yeni.Value)
                            {
                                var neden = await FencedWrite.WalkChainAsync(cl, remoteRoot, [rp], t);
                                if (neden != null) throw new RemoteChainRejectedException(neden);
                            }
                        }, ct, yeni);
                        continue;
                    }
                    var ld = Path.Combine(localRoot, d.Replace('/', Path.DirectorySeparatorChar));
                    // ValidateDownload returns null on refusal, so the throw turns a refused
                    // target into this directory's failure count.
                    Directory.CreateDirectory(LocalPathSafety.ValidateDownload(localRoot, ld, out var whyDir)
                        ?? throw new IOException(L10n.T("Yerel hedef reddedildi: ") + whyDir));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { r.Failed++; Log(LogLevel.Error, Clean(d) + ": " + ex.Message); }
            }
        }

        // Ordinal, so names collide only when RemoteFor yields identical strings. The name is
        // claimed before the upload runs, so a later file that maps to it is skipped even if the
        // first upload then fails.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in plan.Transfers)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (upload)
                {
                    var rp = RemoteFor(remoteRoot, a.Rel, nameCase);
                    // A name-case rule can fold distinct local paths onto one
                    // remote name. Without this check the second file silently
                    // overwrites the first while the counter says success —
                    // data loss. It is skipped and reported here.
                    if (!taken.Add(rp))
                    {
                        r.Failed++;
                        Log(LogLevel.Error, string.Format(L10n.T(
                            "Ad kuralı çakışması: {0} başka bir dosyayla aynı uzak ada düşüyor; üzerine yazılmasın diye atlandı."), Clean(a.Rel)));
                        continue;
                    }
                    var lp = Path.Combine(localRoot, a.Rel.Replace('/', Path.DirectorySeparatorChar));
                    // Upload one file. A new remote file gets its parent
                    // created and its chain walked first.
                    var yeni = new StrongBox<bool>();
                    // Same box pattern as for directories: the parent is created and the chain
                    // walked only when the box reads true at callback time, and a non-null reason
                    // fails just this file.
                    await conn.DestructiveAsync(remoteRoot, [rp], async (cl, t) =>
                    {
                        if (yeni.Value)
                        {
                            await cl.CreateDirectoryAsync(RemotePath.Parent(rp), t);
                            var neden = await FencedWrite.WalkChainAsync(cl, remoteRoot, [rp], t);
                            if (neden != null) throw new RemoteChainRejectedException(neden);
                        }
                        await UploadOneAsync(cl, lp, rp, t);
                    }, ct, yeni);
                    Out("↑ " + Clean(rp));
                }
                else
                {
                    var rp = RemotePath.Combine(remoteRoot, a.Rel);
                    // The arrow is printed only after RunAsync completes, so a failed download
                    // shows only the error line. Download paths skip the name-case rule and use
                    // the remote names as listed.
                    await conn.RunAsync(cl => DownloadOneAsync(cl, localRoot, a.Rel, rp, a.SrcTime, ct, a.Kind == ActKind.Add), ct); Out("↓ " + Clean(a.Rel));
                }
                // Reached only when nothing threw, so Done plus Failed counts every transfer once;
                // skipped collisions count as Failed.
                r.Done++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r.Failed++; Log(LogLevel.Error, Clean(a.Rel) + ": " + ex.Message); }
        }

        return r;
    }

    /// <summary>Remote form of a local sync name under the --name-case rule,
    /// applied to each path segment.</summary>
    internal static string RemoteFor(string remoteRoot, string rel, string nameCase)
    {
        var p = remoteRoot;
        // The rule applies to each segment separately and never to remoteRoot. Example: "docs/Read
        // Me.txt" applies it to "docs" and to "Read Me.txt".
        foreach (var part in rel.Split('/'))
            p = RemotePath.Combine(p, UploadNaming.Apply(part, nameCase));
        return p;
    }

    // ----------------------------------------------------------- home and output

    /// <summary>The CLI's own home: OBNOTRA_HOME, else the XDG config dir
    /// (or ~/.config) outside Windows, else the roaming application data.</summary>
    static string ResolveHome()
    {
        var env = Environment.GetEnvironmentVariable("OBNOTRA_HOME");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        if (!OperatingSystem.IsWindows())
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME counts as unset. Example: with it unset and home /home/u,
            // this gives /home/u/.config/obnotra.
            return Path.Combine(xdg is { Length: > 0 } ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "obnotra");
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obnoTra-cli");
    }

    static string KnownFile => Path.Combine(HomeDir, "guvenilen.json");

    /// <summary>Writes a diagnostic to stderr. Protocol traffic shows only
    /// with --verbose.</summary>
    internal static void Log(LogLevel l, string m)
    {
        // The pattern "is A or B" binds tighter than &&, so this reads as !_verbose && (l is
        // Command or Response); only those two levels are dropped without --verbose.
        if (!_verbose && l is LogLevel.Command or LogLevel.Response) return;
        var prefix = l switch
        {
            LogLevel.Warn => "! ",
            LogLevel.Error => "✖ ",
            _ => "  ",
        };
        // A closed or broken stderr must not turn a log call into an exception.
        try { Console.Error.WriteLine(prefix + Clean(m)); } catch { }
    }

    internal static void ReportError(Exception ex, bool verbose)
    {
        Log(LogLevel.Error, ex.Message);
        if (verbose) Console.Error.WriteLine(VerboseDetail(ex));
    }

    /// <summary>Exception chain with types and stack traces, at most eight
    /// levels deep.</summary>
    internal static string VerboseDetail(Exception ex)
    {
        var sb = new StringBuilder();
        void Add(Exception e, int depth)
        {
            // Depth 0 is the top exception, so this prints it plus at most eight nested levels.
            // The inner exceptions of an AggregateException share one depth, so breadth is not
            // limited.
            if (depth > 8) return;
            sb.Append(depth == 0 ? "" : new string(' ', depth * 2) + "---> ").Append(e.GetType().FullName).Append(": ").Append(Clean(e.Message)).Append('\n');
            var trace = e.StackTrace;
            if (!string.IsNullOrEmpty(trace)) sb.Append(trace).Append('\n');
            if (e is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions) Add(inner, depth + 1);
            }
            else if (e.InnerException != null)
                Add(e.InnerException, depth + 1);
        }
        Add(ex, 0);
        return CleanText(sb.ToString().TrimEnd('\n'));
    }

    static void Out(string s) => Console.WriteLine(Clean(s));

    static void OutLines(string s) => Console.WriteLine(CleanText(s));

    static string CleanText(string s) => CleanCore(s, true);

    internal static string Clean(string s) => CleanCore(s, false);

    /// <summary>Masks session secrets and replaces control characters with
    /// '?'; multi-line text keeps its line breaks and tabs.</summary>
    static string CleanCore(string s, bool keepLines)
    {
        s = SessionSecretMask.MaskAll(s);
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A CRLF pair collapses to its '\n', so Windows line endings don't leave a '?' before
            // each break.
            if (keepLines && c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') continue;
            // Without keepLines, '\n', '\r' and '\t' also become '?', so a server message cannot
            // fake extra log lines. Example: "a\r\nb" gives "a\nb" with keepLines and "a??b"
            // without. Masking runs first so it sees the raw text.
            sb.Append(keepLines && (c == '\n' || c == '\t') ? c : char.IsControl(c) ? '?' : c);
        }
        return Display.MarkBidi(sb.ToString());
    }

    /// <summary>Hides the user info of a URL.</summary>
    internal static string Redact(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme <= 0) return url;
        var slash = url.IndexOf('/', scheme + 3);
        var end = slash < 0 ? url.Length : slash;
        var at = url.LastIndexOf('@', end - 1, end - (scheme + 3));
        if (at <= scheme) return url;
        return url[..(scheme + 3)] + "***" + url[at..];
    }

    // ----------------------------------------------------------- entry

    public static async Task<int> RunAsync(string[] argv)
    {
        // Non-ASCII remote file names must survive the console; best-effort,
        // some redirected consoles refuse both properties.
        try { Console.OutputEncoding = Encoding.UTF8; Console.InputEncoding = Encoding.UTF8; } catch { }
        // Legacy code pages (server listing encodings) are not part of .NET's
        // built-in encoding set.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Chain masking into the console writer itself.
        if (Console.Out is not SecretMaskingWriter)
        {
            Console.SetOut(TextWriter.Synchronized(new SecretMaskingWriter(Console.Out)));
            Console.SetError(TextWriter.Synchronized(new SecretMaskingWriter(Console.Error)));
        }

        Args a;
        try { a = new Args(argv); }
        catch (UsageException ex) { return Bad(ex.Message); }

        // Handled before the home directory is created, so --version leaves no files behind.
        if (a.Flag("--version")) { Out("obnotra 2.37.0-rc.1"); return 0; }
        _verbose = a.Flag("--verbose") || a.Flag("-v");
        // With no positional argument and no help flag, the usage text is an error and the exit
        // code is 1. An explicit --help or -h gives 0.
        if (a.Pos.Count == 0 || a.Flag("--help") || a.Flag("-h"))
        { Usage(); return a.Pos.Count == 0 && !a.Flag("--help") && !a.Flag("-h") ? 1 : 0; }
        if (a.Pos[0] is "version" or "--version") { Out("obnotra 2.37.0-rc.1"); return 0; }

        // The home must exist before UseDataDir and LoadKnown read from it.
        Directory.CreateDirectory(HomeDir);
        AppPaths.UseDataDir(HomeDir);            // settings.json and the rest live in the CLI's own home
        App.Settings = Settings.Load();
        L10n.Load(Environment.GetEnvironmentVariable("OBNOTRA_LANG") ?? App.Settings.Language);
        LoadKnown(); // populate the single source HostKeyTrust reads
        HostKeyTrust.Prompt = null;       // non-interactive
        HostKeyTrust.RejectUnknown = true;  // a script cannot answer a trust prompt
        // A rotated OAuth token must outlive the process.
        CloudTokenStore.Rotated += OnTokenRotated;
        CloudTokenStore.SharedDir = Path.Combine(HomeDir, "oauth");
        App.Settings.AskOnFirstContact = true;

        CertTrust.Prompt = null;
        // Interactive authentication: full keyboard-interactive on a terminal, silent on unattended stdin.
        AuthPrompt.KeyboardInteractive = Console.IsInputRedirected ? null : req =>
        {
            Console.Error.WriteLine(CleanText(string.Format(L10n.T("{0} ek doğrulama istiyor. Sunucunun iletisi: {1}"), Clean(req.Site), (req.Instruction.Length > 0 ? Clean(req.Instruction) + " — " : "") + Clean(req.Prompt))));
            return req.Echo ? Console.ReadLine() : ReadHidden("> ");
        };

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // e.Cancel = false lets the runtime end the process, so temp files are removed first.
            // On the first press, e.Cancel = true keeps the process alive and only the token is
            // cancelled, letting commands unwind and return 2.
            if (cts.IsCancellationRequested) { e.Cancel = false; AppPaths.CleanupTempOnSignal(); } // second Ctrl+C: hard abort, temp files cleaned first
            else { e.Cancel = true; cts.Cancel(); Log(LogLevel.Warn, L10n.T("Durduruluyor… (hemen çıkmak için yeniden Ctrl+C)")); }
        };
        var ct = cts.Token;

        try
        {
            // A command refused by CheckAllowed exits with 1 like any other bad command line.
            if (!a.CheckAllowed(a.Pos[0], a.Pos.Count > 1 ? a.Pos[1] : null)) return 1;
            switch (a.Pos[0])
            {
                case "ls": return await LsAsync(a, ct);
                case "get": return await GetAsync(a, ct);
                case "put": return await PutAsync(a, ct);
                case "publish": return await RunPublishAsync(a, ct);
                case "rollback": return await RollbackAsync(a, ct);
                case "scan": return await ScanAsync(a, ct);
                case "vault": return await VaultAsync(a, ct);
                case "migrate": return await MigrateAsync(a, ct);
                case "trust": return await TrustAsync(a, ct);
                case "mkdir": return await MkdirAsync(a, ct);
                case "rm": return await RmAsync(a, ct);
                case "mv": return await MvAsync(a, ct);
                case "chmod": return await ChmodAsync(a, ct);
                case "sync": return await SyncAsync(a, ct);
                case "watch": return await WatchAsync(a, ct);
                case "queue": return await QueueAsync(a, ct);
                default: return Bad(L10n.T("Bilinmeyen komut:") + " " + a.Pos[0]);
            }
        }
        catch (UsageException ex) { return Bad(ex.Message); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Log(LogLevel.Warn, L10n.T("Durduruldu.")); return 2; }
        catch (OperationCanceledException ex) { Log(LogLevel.Error, L10n.T("Zaman aşımı:") + " " + ex.Message); return 2; }
        catch (Exception ex) { ReportError(ex, _verbose); return 2; }
    }

    static int Bad(string msg) { Log(LogLevel.Error, msg); Console.Error.WriteLine(L10n.T("Yardım için: obnotra --help")); return 1; }

    static void Usage()
    {
        OutLines(L10n.T(UsageTr.ReplaceLineEndings("\n")));
        Out(L10n.T("SSH kullanıcı sertifikası (SFTP, OpenSSH id_…-cert.pub): --key-cert DOSYA (yalnız --key ile; ikinci adres: --key-cert2)"));
        Out(L10n.T("Gizli uzak dosyalar (tüm protokoller): --hidden — sync upload --mirror, publish --delete ve watch --delete noktalı (.htaccess, .well-known/…) uzak fazlalıkları yalnız bununla siler (FTP'de --list-flags -a da sayılır); yoksa korunur."));
    }

    // ----------------------------------------------------------- connection

    /// <summary>Turns a transfer URL into a saved site plus the remote path.</summary>
    internal static (Site Site, string Path) ParseUrl(string url, Args a, int which = 1)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Scheme))
            throw new UsageException(L10n.T("Geçersiz adres:") + " " + Redact(url));

        var s = new Site { Name = u.Host, Host = u.Host };
        var proto = u.Scheme.ToLowerInvariant() switch
        {
            "ftp" => Protocol.Ftp,
            "ftps" or "ftpes" => Protocol.FtpsExplicit,
            "ftpsi" => Protocol.FtpsImplicit,
            "ssh" or "sftp" => Protocol.Sftp,
            "dav" or "webdav" => Protocol.WebDav,
            "davs" or "webdavs" => Protocol.WebDav,
            "http" or "https" => Protocol.Http,
            "s3" => Protocol.S3,
            "azure" => Protocol.AzureBlob,
            "dropbox" => Protocol.Dropbox,
            "onedrive" => Protocol.OneDrive,
            "box" => Protocol.Box,
            _ => throw new UsageException(L10n.T("Desteklenmeyen adres türü:") + " " + u.Scheme),
        };
        s.Protocol = proto;
        s.UseTls = u.Scheme is not ("dav" or "webdav" or "http"); // "dav" is the plaintext WebDAV scheme; "http" the plaintext HTTP transport
        // u.Port is -1 for schemes Uri has no default for, and IsDefaultPort covers a missing
        // port, so both fall back to the protocol's default for the chosen TLS setting.
        s.Port = u.IsDefaultPort || u.Port <= 0 ? Site.DefaultPort(proto, s.UseTls) : u.Port;

        string user = u.UserInfo ?? "", pass = null;
        if (user.Contains(':'))
        {
            if (Console.IsInputRedirected || Console.IsOutputRedirected)
                throw new UsageException(L10n.T("Parola adreste yazılı; gözetimsiz çalışmada kabul edilmez. OBNOTRA_PASSWORD kullanın."));
            // Split at the first ':': everything after it is the password, unescaped, so
            // "user:p%3Aw" gives password "p:w". Refused when either stdin or stdout is
            // redirected.
            pass = Uri.UnescapeDataString(user[(user.IndexOf(':') + 1)..]);
            user = user[..user.IndexOf(':')];
            Log(LogLevel.Warn, L10n.T("Parola adreste yazılı; süreç listesinde ve kabuk geçmişinde görünür. OBNOTRA_PASSWORD kullanın."));
        }
        s.Username = Uri.UnescapeDataString(user);
        if (s.Username.Length == 0 && proto is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit)
        { s.Login = LoginMethod.Anonymous; s.Username = "anonymous"; }
        if (u.Fragment.Length > 0)    // client-side only: never sent to the server
            throw new UsageException(L10n.T("Adreste '#' var; dosya adındaysa %23 olarak yazın:") + " " + Redact(url));
        // The query is only S3's options; on other protocols it is almost
        // certainly a file name that needs %3F. Silently discarding it would
        // move a different remote object than the one named.
        if (u.Query.Length > 0 && proto != Protocol.S3)
            throw new UsageException(L10n.T("Bu adres türünde sorgu ('?') kullanılmaz; dosya adındaysa %3F olarak yazın:") + " " + Redact(url));
        // A '\' in the path is refused. Checked on the raw URL, not the
        // decoded path: an escaped %5C (a remote file name containing a
        // backslash) stays allowed, and the query is not checked.
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var pathStart = url.IndexOf('/', schemeEnd);
        if (pathStart >= 0 && url.IndexOf('\\', pathStart) is var bs and >= 0 && url.IndexOf('?', pathStart) is var q && (q < 0 || bs < q))
            throw new UsageException(L10n.T("Uzak yolda '\\' kullanılmaz; klasör ayracı '/' olmalı:") + " " + Redact(url));

        // OAuth clouds name their account in the grant, never in the URL:
        // a host here is a mistake.
        if (s.IsOAuthCloud && u.Host.Length > 0)
            throw new UsageException(string.Format(L10n.T(
                "{0} adresinde sunucu yazılmaz; yol üç eğik çizgiyle başlar: {1}:///klasör/dosya"),
                u.Scheme, u.Scheme));
        var rest = Uri.UnescapeDataString(u.AbsolutePath);
        var query = System.Web.HttpUtility.ParseQueryString(u.Query);

        // Object stores take the bucket (or container) from the first path
        // segment; the rest is the object key.
        if (proto == Protocol.S3)
        {
            // Example: "/bkt/dir/f.txt" gives bucket "bkt" and rest "/dir/f.txt". "/bkt" or
            // "/bkt/" gives rest "/". "/bkt/dir/" keeps its trailing slash as "/dir/".
            var bp = rest.Trim('/').Split('/', 2);
            s.S3Bucket = bp[0];
            rest = BucketRest(rest, bp);
            s.S3Region = query["region"] ?? "us-east-1";
            s.S3PathStyle = query["path-style"] is "1" or "true";
            // tls=0 sends the credentials and data in plaintext: accepted on
            // a private network host, elsewhere only with --allow-plain-http.
            if (query["tls"] is "0" or "false")
            {
                if (!NetScope.IsPrivateNetworkHost(s.Host) && !a.Flag("--allow-plain-http"))
                    throw new UsageException(L10n.T("tls=0 yalnız yerel/özel ağ adreslerinde kabul edilir (genel adreste şifresiz S3 için --allow-plain-http ekleyin):") + " " + s.Host);
                s.UseTls = false;
                // The port at the top of this method was picked with TLS on. A default port is
                // re-derived for plain HTTP, but an explicit port in the URL is kept.
                if (u.IsDefaultPort || u.Port <= 0) s.Port = Site.DefaultPort(proto, false);
                Log(LogLevel.Warn, L10n.T("S3 düz HTTP (tls=0): veri ağda şifresiz gider. Yalnız güvenilir iç ağda kullanın."));
            }
        }
        else if (proto == Protocol.AzureBlob)
        {
            var cp = rest.Trim('/').Split('/', 2);
            s.AzureContainer = cp[0];
            rest = BucketRest(rest, cp);
        }
        else if (proto == Protocol.WebDav)
        {
            // Remember the collection path of a WebDAV address.
            _davHint[s] = rest;
        }

        var key = a.Opt(which == 1 ? "--key" : "--key2");
        // The full path is stored so a later change of working directory does not matter.
        if (key != null) { if (!File.Exists(key)) throw new UsageException(L10n.T("Anahtar dosyası bulunamadı:") + " " + key); s.PrivateKeyFile = Path.GetFullPath(key); }
        var cert = a.Opt(which == 1 ? "--key-cert" : "--key-cert2");
        if (cert != null)
        {
            // --key is read above this line, so this check sees it; a certificate without a key
            // file is refused.
            if (s.PrivateKeyFile == null) throw new UsageException(L10n.T("--key-cert yalnız --key ile birlikte kullanılır."));
            if (!File.Exists(cert)) throw new UsageException(L10n.T("SSH sertifika dosyası bulunamadı:") + " " + cert);
            s.SshCertificateFile = Path.GetFullPath(cert);
        }
        // SSH agent login: sftp only, and not together with --key.
        var agentKey = a.Opt(which == 1 ? "--agent-key" : "--agent-key2");
        if (a.Flag(which == 1 ? "--agent" : "--agent2") || agentKey != null)
        {
            if (proto != Protocol.Sftp)
                throw new UsageException(L10n.T("--agent yalnız sftp:// adresleriyle kullanılır."));
            if (s.PrivateKeyFile != null)
                throw new UsageException(L10n.T("--agent ile --key birlikte kullanılamaz."));
            s.SshAgent = true;
            s.SshAgentKey = agentKey;
            // --agent-source has no second-address form; the one value applies to both addresses.
            s.SshAgentSource = a.Opt("--agent-source")?.ToLowerInvariant() switch
            {
                null or "auto" => SshAgentSource.Auto,
                "openssh" => SshAgentSource.OpenSsh,
                "pageant" => SshAgentSource.Pageant,
                var x => throw new UsageException(L10n.T("--agent-source auto, openssh ya da pageant olmalı:") + " " + x),
            };
        }
        var jump = ParseJump(a, which, proto);
        if (jump != null) s.JumpSiteId = jump.Id;

        var pin = a.Opt(which == 1 ? "--host-key" : "--host-key2");
        if (pin != null && proto != Protocol.Sftp)
            throw new UsageException(L10n.T("--host-key yalnız sftp:// adreslerinde geçerlidir; TLS için --cert."));
        // The jump host is parsed first because the pin is stored under an id that IdFor derives
        // from both the site and the jump.
        if (pin != null) PinExplicit(HostKeyTrust.IdFor(s, jump), pin);

        // A TLS certificate pin on the URL: the SHA-256 fingerprint of the
        // certificate as 64 hex digits.
        var certPin = a.Opt(which == 1 ? "--cert" : "--cert2");
        if (certPin != null)
        {
            if (proto is Protocol.Ftp or Protocol.Sftp || !s.UseTls)
                throw new UsageException(L10n.T("--cert yalnız TLS kullanan adreslerde (ftps, ftpsi, davs, s3, azure…) geçerlidir; SFTP için --host-key."));
            var fp = certPin.Trim();
            if (fp.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) fp = fp[7..];  // the other CLIs print this prefix
            // Example: "SHA256:AB:CD…" loses its prefix, spaces and colons and is upper-cased
            // before the 64-hex-digit check, so mixed case and separators all match the same pin.
            fp = new string([.. fp.Where(ch => ch is not ' ' and not ':')]).ToUpperInvariant();
            if (fp.Length != 64 || !fp.All(Uri.IsHexDigit))
                throw new UsageException(L10n.T("--cert: sertifikanın SHA-256 parmak izi (64 onaltılık hane) bekleniyor."));
            // Trust store, strict mode: the pin asks for an exact match.
            var cpKey = CertTrust.HostKey(s);
            App.Settings.TrustedCertificates[cpKey] = fp;
            CertTrust.PinnedStrict.Add(cpKey);
        }

        s.PasswordProtected = null;
        // OAuth cloud: the token file is the login. --token2-file names the
        // second address's file.
        var tokenFile = a.Opt(which == 1 ? "--token-file" : "--token2-file");
        if (tokenFile != null)
        {
            if (!s.IsOAuthCloud) throw new UsageException(L10n.T("--token-file yalnız Dropbox / OneDrive / Box adresleriyle kullanılır."));
            if (!File.Exists(tokenFile)) throw new UsageException(L10n.T("Token dosyası bulunamadı:") + " " + tokenFile);
            var full = Path.GetFullPath(tokenFile);
            // The id is the first 16 bytes of a SHA-256 of the upper-cased full path, so the same
            // file always yields the same id, and paths differing only in case share one.
            s.Id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant())).AsSpan(0, 16));  // per token file: two accounts in one invocation get distinct ids
            _passwords[s] = File.ReadAllText(full).Trim();
            _tokenFiles[s.Id] = full;
        }
        else
            _passwords[s] = pass ?? PasswordFromEnv(a, which);   // a URL-embedded password takes precedence over the environment

        // Per-site flags apply to the first address only.
        if (which == 1) ApplySiteFlags(a, s, a.Pos.Count > 0 ? a.Pos[0] : null);

        // Scripted-work guard: a dot segment in a remote path would reach the
        // server unchanged. Checked on the raw URL, not on Uri.AbsolutePath:
        // the normalised path folds every dot segment away.
        if (a.Pos.Count > 0 && (StrictPathCommands.Contains(a.Pos[0]) || (a.Pos[0] is "get" or "put" && a.Flag("-r"))))
            RejectDotSegments(url);

        // An empty path means the server root.
        return (s, rest.Length == 0 ? "/" : rest);
    }

    /// <summary>The path under the bucket/container segment, trailing slash
    /// kept.</summary>
    static string BucketRest(string fullPath, string[] parts)
    {
        var rest = parts.Length > 1 ? parts[1] : "";
        return "/" + rest + (rest.Length > 0 && fullPath.EndsWith('/') ? "/" : "");
    }
}
