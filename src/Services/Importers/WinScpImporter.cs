/*
 * Turns WinSCP.ini text into an ImportBatch in two passes. The first pass reads the lines into one
 * key dictionary per [Sessions\...] section, capped in lines, sessions and keys, and only counts
 * the [SshHostKeys] entries. The second pass maps each session to an ImportCandidate: it decides
 * protocol, port, user and path, records skips and notes, adds any derived jump host ahead of the
 * session that uses it, and locks candidates whose route or identity is uncertain.
 * LockAllIfUncertain is called only after every candidate has been added.
 */
using System.Collections.Generic;
using System.Globalization;
using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

/// <summary>
/// Imports sessions from WinSCP's <c>WinSCP.ini</c>. FTP/FTPS, SFTP/SCP, WebDAV and S3
/// sessions become sites; every other protocol is reported as skipped. Stored passwords,
/// commands and proxy settings are never carried across, and a site that depended on
/// them is locked for review instead of connecting silently.
/// </summary>
public static class WinScpImporter
{
    /// <summary>
    /// Prefers the copy under the roaming AppData folder; otherwise it returns the Program Files
    /// path without checking that it exists, so callers must handle a missing file.
    /// </summary>
    public static string DefaultPath
    {
        get
        {
            string roaming = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinSCP.ini");
            if (File.Exists(roaming)) return roaming;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WinSCP", "WinSCP.ini");
        }
    }

    /// <summary>
    /// Reading is capped at 2 MiB before any parsing begins.
    /// </summary>
    public static ImportBatch ParseFile(string path) => Parse(ImportText.ReadLimited(path, 2 * 1024 * 1024, true));

    public static ImportBatch Parse(string text)
    {
        var batch = new ImportBatch { Source = "winscp", Label = "WinSCP.ini" };
        // Each session's own keys, with the line its section starts on.
        var sessions = new List<(string Name, int Line, Dictionary<string, string> Values)>();
        // Sessions that ran past the per-session key cap and were only partly read.
        var duplicates = new HashSet<Dictionary<string, string>>();
        Dictionary<string, string> cur = null;
        bool sshHostKeys = false;
        int lineNo = 0, hostKeysSkipped = 0;

        // Splitting on '\n' and trimming '\r' below accepts both LF and CRLF files.
        foreach (var raw in text.Split('\n'))
        {
            lineNo++;
            // Stops after 50,000 lines; sessions already read are still converted, and the batch
            // is marked uncertain.
            if (lineNo > 50000)
            {
                batch.MarkUncertain("WinSCP.ini", L10n.T("satır sınırı aşıldı; kalan satırlar okunmadı"));
                break;
            }
            string line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string section = line[1..^1];
                // Known host keys are stored in WinSCP's own format under [SshHostKeys];
                // they are counted, not imported.
                sshHostKeys = section.Equals("SshHostKeys", StringComparison.OrdinalIgnoreCase);
                // Sections beyond the 5,000th session, and any other kind of section, set cur to
                // null, so their keys are dropped without a skip entry.
                if (section.StartsWith(@"Sessions\", StringComparison.OrdinalIgnoreCase) &&
                    sessions.Count < 5000)
                {
                    cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // The stored name keeps its encoded form; DecodeName is applied only in the
                    // second pass, where a failure becomes a skip.
                    sessions.Add((section["Sessions\\".Length..], lineNo, cur));
                }
                else cur = null;
            }
            else if (sshHostKeys) hostKeysSkipped++;
            else if (cur != null)
            {
                int eq = line.IndexOf('=');
                // eq > 0 drops lines with no '=' or with an empty key; the value after the first
                // '=' is kept untrimmed.
                if (eq > 0)
                {
                    // Cap the keys per session; a session that overflows is remembered
                    // so its site can be locked later.
                    if (cur.Count >= 400)
                    {
                        // Once 400 keys are held, every further key line is dropped and flags the
                        // session, even a line that repeats a known key. The set compares
                        // dictionaries by reference, so it identifies exactly this session.
                        duplicates.Add(cur);
                        continue;
                    }
                    // A key repeated within one session overwrites the earlier value, and a key
                    // longer than 64 characters is silently ignored.
                    string key = line[..eq].Trim();
                    if (key.Length <= 64)
                        cur[key] = line[(eq + 1)..];
                }
            }
        }

        if (hostKeysSkipped > 0)
            batch.Skip("[SshHostKeys]", string.Format(L10n.T("{0} bilinen anahtar WinSCP'ye özgü biçimde; alınmadı (OpenSSH known_hosts kullanın)"), hostKeysSkipped));

        foreach (var (rawName, lineNo2, values) in sessions)
        {
            // Jump-host candidates count toward this 5,000 limit too, so tunnelled sessions use it
            // up faster.
            if (batch.Sites.Count >= 5000)
            {
                batch.Skip("WinSCP.ini", L10n.T("site sınırı aşıldı"));
                break;
            }
            string name = PuttyImporter.DecodeName(rawName);
            string where = string.Format(L10n.T("WinSCP.ini satır {0}"), lineNo2);
            if (name == null) { batch.Skip(where, L10n.T("oturum adı çözülemedi")); continue; }
            if (name == "Default Settings") continue;

            // Val returns "\0" for an undecodable value, so that value reaches ValidHost instead
            // of being treated as missing.
            string host = Val("HostName", values);
            if (host == null || !ImportText.ValidHost(host))
            {
                batch.Skip(where + " " + ImportText.Quote(name, 40), L10n.T("sunucu adı boş ya da geçersiz"));
                continue;
            }

            // A session with no FSProtocol key is taken as SFTP (SftpForce), but a key that is
            // present and not an integer is refused below rather than defaulted.
            int fsProtocol = IntVal("FSProtocol", values) ?? (int)FsProto.SftpForce;
            int ftpsMode = IntVal("Ftps", values) ?? (int)Ftps.None;
            // Ftps must lie in 0–3, the range of the Ftps enum; an integer FSProtocol outside the
            // handled cases goes to the switch's default branch.
            if (values.ContainsKey("FSProtocol") && IntVal("FSProtocol", values) == null ||
                values.ContainsKey("Ftps") && IntVal("Ftps", values) == null ||
                ftpsMode is < 0 or > 3)
            { batch.Skip(where, L10n.T("protokol geçersiz")); continue; }

            bool useTls = true;
            string modeNote = null;
            Protocol proto;
            switch (fsProtocol)
            {
                case (int)FsProto.Scp:
                    proto = Protocol.Sftp;
                    modeNote = L10n.T("SCP oturumu SFTP olarak alındı");
                    break;
                case (int)FsProto.Sftp:
                case (int)FsProto.SftpForce:
                    proto = Protocol.Sftp;
                    break;
                case (int)FsProto.Ftp:
                    // FTP picks its variant from Ftps: 1 gives implicit FTPS, 2 or 3 gives
                    // explicit FTPS, and 0 gives plain FTP.
                    proto = ftpsMode == (int)Ftps.Implicit ? Protocol.FtpsImplicit
                        : ftpsMode is (int)Ftps.ExplicitSsl or (int)Ftps.ExplicitTls ? Protocol.FtpsExplicit
                        : Protocol.Ftp;
                    break;
                case (int)FsProto.WebDav:
                    proto = Protocol.WebDav;
                    // For WebDAV any non-zero Ftps value means HTTPS; Ftps=0 gives HTTP and, with
                    // no PortNumber, port 80.
                    useTls = ftpsMode != (int)Ftps.None;
                    break;
                case (int)FsProto.S3:
                    proto = Protocol.S3;
                    break;
                default:
                    batch.Skip(where + " " + ImportText.Quote(name, 40), L10n.T("protokol desteklenmiyor"));
                    continue;
            }

            // A missing or non-numeric PortNumber takes the default: FSProtocol=5 with Ftps=1
            // gives FtpsImplicit and 990, and S3 gives 443.
            int port = IntVal("PortNumber", values) ?? Site.DefaultPort(proto, useTls);
            if (port is < 1 or > 65535) { batch.Skip(where, L10n.T("port geçersiz")); continue; }

            string user = Val("UserName", values);
            // An invalid user name becomes empty rather than failing the whole session.
            if (!ImportText.ValidUser(user)) user = null;
            // Session names use '/' as a folder separator: "Work/Prod/web" names the site from
            // "web", keeps the full name as SourceKey and Key, and becomes Folder "Work/Prod" at
            // the end.
            string basename = name.Contains('/') ? name[(name.LastIndexOf('/') + 1)..] : name;
            var site = new Site
            {
                Name = ImportText.SafeName(basename, host),
                Protocol = proto,
                Host = host,
                Port = port,
                Username = user ?? "",
                UseTls = useTls,
                Source = "winscp",
                SourceKey = name,
            };
            var candidate = new ImportCandidate { Key = name, Site = site };
            if (modeNote != null) candidate.Notes.Add(modeNote);
            string remote = Val("RemoteDirectory", values);
            // A remote path that fails Clean is dropped and RemotePath stays empty; the session is
            // still imported.
            if (remote != null && ImportText.Clean(remote, 1024))
                site.RemotePath = remote;
            string localDir = Val("LocalDirectory", values);
            // The local folder is never assigned to the site; either way it only produces a note.
            if (localDir is { Length: > 0 })
                candidate.Notes.Add(ImportText.LocalPathOk(localDir) ? ImportText.InertFolderNote(localDir)
                    : L10n.T("yerel klasör yolu yerel sürücüde değil ya da geçersiz; alınmadı"));

            if (proto == Protocol.Sftp)
            {
                // A key file path is never loaded; the site is locked with a note about it.
                if (Val("PublicKeyFile", values) is { Length: > 0 } key)
                    SshConfigImporter.Lock(candidate,
                        ImportText.LocalPathOk(key) ? ImportText.InertKeyNote(key)
                        : L10n.T("anahtar dosyası yolu yerel sürücüde değil ya da geçersiz (ağ/aygıt yolu); alınmadı"),
                        false);
            }

            // A session cut off at the key cap was only partly read, so its route and
            // identity are uncertain.
            if (duplicates.Contains(values))
                SshConfigImporter.Lock(candidate,
                    L10n.T("oturumun ayarları sınırda kesildi; rota/kimlik belirsiz"), true);
            // WinSCP's stored passwords and passphrases are only reversibly masked, not
            // secret; they are never carried across.
            if (values.Keys.Any(k => k.Contains("Password", StringComparison.OrdinalIgnoreCase) ||
                                     k.Contains("Passphrase", StringComparison.OrdinalIgnoreCase)))
            {
                // This records a skip entry, but the candidate is still added, only without a
                // password.
                batch.Skip(where + " " + ImportText.Quote(name, 40),
                    L10n.T("kayıtlı parola tersinir biçimde saklanıyor; bilerek alınmadı"));
                candidate.Notes.Add(L10n.T("parola alınmadı — obnoTra'de girin"));
            }

            // Any of these carry a command; none are acted on.
            foreach (string key in CommandKeys)
            {
                // Each non-empty command key adds its own skip entry; the session itself is still
                // imported.
                if (values.TryGetValue(key, out var v) && v.Length > 0)
                    batch.Skip(where + " " + ImportText.Quote(name, 40), key + " — " + L10n.T("komut içerir; alınmadı"));
            }

            if (proto == Protocol.Sftp && IntVal("Tunnel", values) == 1 &&
                Val("TunnelHostName", values) is { } th && ImportText.ValidHost(th))
            {
                // A missing or out-of-range tunnel port falls back to 22.
                int tp = IntVal("TunnelPortNumber", values) is > 0 and < 65536
                    ? IntVal("TunnelPortNumber", values)!.Value : Site.DefaultPort(Protocol.Sftp);
                string tu = Val("TunnelUserName", values);
                if (!ImportText.ValidUser(tu)) tu = null;
                // The key has the form jump:user@host:port, for example "jump:bob@gw:22", or
                // "jump:gw:22" when there is no valid user; sessions that share a tunnel share one
                // key.
                candidate.JumpKey = "jump:" + (string.IsNullOrEmpty(tu) ? "" : tu + "@") + th + ":" + tp;
                // Only the first session with a given key creates the hop, and the hop is added
                // ahead of that session's candidate.
                if (!batch.Sites.Any(x => x.Key == candidate.JumpKey))
                {
                    var hop = new ImportCandidate
                    {
                        Key = candidate.JumpKey, Implicit = true,
                        Site = new Site
                        {
                            Name = string.Format(L10n.T("atlama: {0}"), th),
                            Protocol = Protocol.Sftp, Host = th, Port = tp, Username = tu ?? "",
                            Source = "winscp", SourceKey = candidate.JumpKey,
                        },
                    };
                    hop.Notes.Add(L10n.T("WinSCP tünel ayarından türetildi"));
                    batch.Sites.Add(hop);
                }
            }
            else if (IntVal("Tunnel", values) == 1)
            {
                // A tunnel that was requested but could not be turned into a jump host
                // MUST NOT be silently dropped: connecting directly would reach a
                // different server than the session did.
                SshConfigImporter.Lock(candidate, L10n.T("tünel ayarı çözülemedi"), true);
            }

            // Any proxy method is a network route this importer does not carry across;
            // the site is locked so it does not connect directly without review.
            int proxyMethod = IntVal("ProxyMethod", values) ?? (int)Proxy.None;
            if (proxyMethod != (int)Proxy.None)
            {
                // Telnet (4) and Command (5) run a command, and the other methods are network
                // proxies; both kinds skip and lock the same way, and only the text differs.
                bool commandMode = proxyMethod is (int)Proxy.Command or (int)Proxy.Telnet;
                batch.Skip(where + " " + ImportText.Quote(name, 40),
                    commandMode ? L10n.T("yerel/telnet proxy komutu alınmadı")
                                : L10n.T("proxy ayarı alınmadı (obnoTra'de site proxy'si olarak seçin)"));
                SshConfigImporter.Lock(candidate,
                    commandMode ? L10n.T("komutla yönlendiriliyordu (komut alınmadı)")
                                : L10n.T("proxy üzerinden bağlanıyordu (proxy alınmadı)"), true);
            }
            if (name.Contains('/')) candidate.Folder = name[..name.LastIndexOf('/')];
            batch.Sites.Add(candidate);
        }

        // Runs once, after every session is handled, so it sees the line-cap mark set during the
        // first pass.
        batch.LockAllIfUncertain();
        return batch;
    }

    static readonly string[] CommandKeys = { "ProxyTelnetCommand", "ProxyLocalCommand", "Shell",
        "PostLoginCommands", "ReturnVar", "ListingCommand", "SftpServer", "RemoteCommand" };

    static string Val(string key, Dictionary<string, string> a)
    {
        if (!a.TryGetValue(key, out string currentValue)) return null;
        string decoded = PuttyImporter.DecodeName(currentValue);
        // A non-empty value that cannot be decoded becomes a NUL sentinel rather than
        // null, so callers reject it instead of treating the key as absent.
        return decoded != null || currentValue.Length == 0 ? decoded : "\0";
    }
    static int? IntVal(string key, Dictionary<string, string> a)
    {
        // Only an optional sign and digits parse, in the invariant culture; spaces or a value
        // beyond int range give null, and negatives pass through to the caller's range checks.
        return a.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    /// <summary>
    /// Numeric values follow the integers stored in the file, so members must keep their positions;
    /// Ftp = 5 skips 3 and 4, which fall to the unsupported branch.
    /// </summary>
    enum FsProto { Scp, Sftp, SftpForce, Ftp = 5, WebDav, S3 }
    enum Ftps { None, Implicit, ExplicitSsl, ExplicitTls }
    enum Proxy { None, Socks5, Socks4, Http, Telnet, Command, SystemSocks4Http }
}
