using ObnoTra.Models;
using ObnoTra.Services.Importers;
using Microsoft.Win32;

namespace ObnoTra.Services.Importers;

/// <summary>
/// PuTTY saved sessions are read from Windows' registry (HKCU\Software\SimonTatham\PuTTY\Sessions),
/// since they aren't stored anywhere else. Each session is a subkey whose NAME is
/// the session name, URL-escaped (slashes become %2F), and whose values are the
/// settings. There are hundreds of other settings; we keep only the few we can
/// represent and lock the rest.
///
/// PuTTY can connect through another host ("Proxy type: SSH" - a jump/bastion, same
/// idea as OpenSSH's ProxyJump) or through a proxy (HTTP, SOCKS, a local command...).
/// obnoTra can represent the first one: a Proxy type of SSH pointing at another
/// saved PuTTY session becomes a jump host on the site. Everything else is still
/// locked with a reason - we never import a route we cannot honour.
/// </summary>
public static class PuttyImporter
{
    /// <summary>Where PuTTY keeps its sessions. Only ever read, never written.</summary>
    public const string SessionsKey = @"Software\SimonTatham\PuTTY\Sessions";

    /// <summary>
    /// Walks HKCU's PuTTY sessions. Returns one record per session: the raw (%-escaped)
    /// name plus its values. Names are decoded later, in Parse(), so a session whose
    /// name looks odd can still be skipped with a clear reason instead of vanishing.
    ///
    /// A session key that fails to open is skipped silently here.
    /// </summary>
    public static List<Session> ReadRegistry()
    {
        var sessions = new List<Session>();
        // A user with registry write access can plant hundreds of thousands of sessions or a
        // multi-megabyte value before obnoTra even looks. Read a bounded prefix and truncated
        // values so the caller reports the rest instead.
        const int sessionLimit = 5_000;
        const int valueCount = 400;
        const int valueChars = 4_096;
        using RegistryKey? root = Registry.CurrentUser.OpenSubKey(SessionsKey, writable: false);
        if (root is null)
            return sessions; // PuTTY never ran, or sessions live elsewhere (a roaming profile)
        // Sessions past the first 5000 are not read at all and carry no truncation flag.
        foreach (string raw in root.GetSubKeyNames().Take(sessionLimit))
        {
            using RegistryKey? key = root.OpenSubKey(raw, writable: false);
            if (key is null)
                continue;
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Count metadata only. Never decode every value just to decide whether it is one we
            // understand; that would allocate a huge string even for a long rejected name.
            string[] names = key.GetValueNames();
            // More than 400 values marks the session truncated even though each kept value is
            // intact. Parse then locks it as recoverable.
            bool truncated = names.Length > valueCount;
            foreach (string name in names.Take(valueCount))
            {
                RegistryValueKind kind = key.GetValueKind(name);
                if (kind is RegistryValueKind.String or RegistryValueKind.ExpandString)
                {
                    // Session paths must not mean %SystemRoot% relative to obnoTra's own state.
                    string? text = key.GetValue(name,
                        defaultValue: null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (text is not null && text.Length > valueChars)
                    {
                        text = text[..valueChars];
                        truncated = true;
                    }
                    values[name] = text;
                }
                else if (kind == RegistryValueKind.DWord)
                    values[name] = key.GetValue(name) is int i ? i : (int?)null;
                // other value kinds are left out on purpose
            }
            sessions.Add(new Session(raw, values, truncated));
        }
        return sessions;
    }

    /// <summary>
    /// Turns raw sessions into a batch. A pure function of its input, kept apart
    /// from the registry walk so it can be unit-tested on any platform.
    ///
    /// "Default Settings" is PuTTY's template, never a session.
    /// </summary>
    public static ImportBatch Parse(IEnumerable<Session> sessionsIn)
    {
        var batch = new ImportBatch { Source = "putty", Label = "PuTTY" };
        // Materialise once: the input is walked twice, and a lazy query may not
        // survive a second pass.
        List<Session> sessions = sessionsIn.ToList();
        // All names are decoded up front so that a proxy reference to a session listed later in
        // the walk still counts as known.
        var decoded = new HashSet<string>(
            sessions.Select(x => DecodeName(x.RawName)).OfType<string>(),
            StringComparer.Ordinal);

        // (candidate, raw proxy-host name, proxy username) gathered now and resolved
        // after every session has been seen: which session a proxy name refers to is
        // independent of registry order, so PuTTY jump chains must not depend on
        // which entry the walk happens to visit first.
        var proxyChildren = new List<(ImportCandidate candidate, string proxyName, string? proxyUsername)>();

        foreach (Session s in sessions)
        {
            // This count includes implicit jump sites, so derived jump hosts use up the same 5000
            // budget.
            if (batch.Sites.Count >= 5000)
            {
                batch.Skip("PuTTY", L10n.T("site sınırı aşıldı"));
                break;
            }
            string? name = DecodeName(s.RawName);
            string raw = $"PuTTY {ImportText.Quote(name ?? s.RawName, 40)}";
            if (name is null)
            {
                batch.Skip(raw, L10n.T("oturum adı çözülemedi"));
                continue;
            }
            // The comparison is on the decoded name, so the escaped key form of the template is
            // also matched.
            if (name == "Default Settings")
                continue;

            // A missing Protocol value counts as SSH. The comparison ignores case.
            string protocol = (Get(s, "Protocol") ?? "ssh").ToLowerInvariant();
            if (protocol != "ssh")
            {
                batch.Skip(raw, string.Format(L10n.T("protokol {0} desteklenmiyor (yalnız SSH/SFTP)"), ImportText.Quote(protocol, 12)));
                continue;
            }

            string host = (Get(s, "HostName") ?? "").Trim();
            string? user = Get(s, "UserName");
            // PuTTY accepts user@host in HostName; take the real name and give the
            // user the existing username only when there IS none, so an explicit
            // one is never overridden
            int at = host.LastIndexOf('@');
            // LastIndexOf splits at the final '@', so "a@b@host" gives host "host" and user "a@b"
            // (which ValidUser may then drop). A leading '@' (at == 0) leaves HostName untouched.
            if (at > 0)
            {
                if (string.IsNullOrEmpty(user))
                    user = host[..at];
                host = host[(at + 1)..];
            }

            if (!ImportText.ValidHost(host))
            {
                batch.Skip(raw, L10n.T("sunucu adı boş ya da geçersiz"));
                continue;
            }
            int port = Int(s, "PortNumber") ?? 22;
            // Ports outside 1-65535 skip the session, while a missing PortNumber defaults to 22.
            if (port is < 1 or > 65535)
            {
                batch.Skip(raw, L10n.T("port geçersiz"));
                continue;
            }
            if (!ImportText.ValidUser(user))
                user = null; // unsafe names are dropped, not imported (the GUI could not show them)

            var site = new Site
            {
                Name = ImportText.SafeName(name, host),
                Protocol = Protocol.Sftp,
                Host = host,
                Port = port,
                Username = user ?? "",
                Source = "putty",
                SourceKey = name
            };
            string? siteIssue = ImportText.SiteFieldsProblem(site);
            if (siteIssue is not null)
            {
                batch.Skip(raw, siteIssue);
                continue;
            }
            // The decoded name is the key that proxy references are later matched against.
            var candidate = new ImportCandidate { Key = name, Site = site };

            string? keyFile = Get(s, "PublicKeyFile");
            if (!string.IsNullOrWhiteSpace(keyFile))
                SshConfigImporter.Lock(candidate, ImportText.LocalPathOk(keyFile)
                    ? ImportText.InertKeyNote(keyFile)
                    : L10n.T("anahtar dosyası yolu yerel sürücüde değil ya da geçersiz (ağ/aygıt yolu); alınmadı"), recoverable: false);

            if (s.Truncated)
                SshConfigImporter.Lock(candidate,
                    L10n.T("oturumun ayarları sınırda kesildi; rota/kimlik belirsiz"),
                    recoverable: true);

            if (!string.IsNullOrWhiteSpace(Get(s, "RemoteCommand")))
            {
                batch.Skip(raw, L10n.T("RemoteCommand (uzak komut) alınmadı"));
                candidate.Notes.Add(L10n.T("uzak komut alınmadı"));
            }

            // Proxy: 0 none, 6 SSH (a jump host), 1-5 HTTP/SOCKS/local command/telnet
            int proxyType = Int(s, "ProxyMethod") ?? 0;
            bool routed = false;
            if (proxyType == 6)
            {
                string? hostName = Get(s, "ProxyHost");
                // The name is matched against every decodable session, not just imported ones.
                // Whether the target was actually imported is only settled after the loop.
                if (hostName is not null && decoded.Contains(hostName.Trim()))
                {
                    // "SSH proxy": PuTTY reaches this host through the session named here -
                    // the same idea as OpenSSH's ProxyJump, so it becomes the jump host
                    // on the site. The jump must be a session we actually import; one we
                    // skipped cannot be fabricated.
                    proxyChildren.Add((candidate, hostName.Trim(), Get(s, "ProxyUsername")));
                    routed = true;
                }
                else if (hostName is not null && ImportText.ValidHost(hostName.Trim())
                    && ImportText.IsNfc(hostName))
                {
                    // "SSH proxy via a host we do not save": route the session THROUGH
                    // that host with the configured port and user. The password, like
                    // every secret, is deliberately not imported.
                    int jumpPort = Int(s, "ProxyPort") is { } hp && hp is > 0 and < 65536
                        ? hp
                        : 22;
                    string? putUser = Get(s, "ProxyUsername");
                    // With ProxyUsername "ops", ProxyHost "bastion" and no port, the key is
                    // "jump:ops@bastion:22". An empty or invalid user gives "jump:bastion:22".
                    candidate.JumpKey = "jump:"
                        + (ImportText.ValidUser(putUser) && !string.IsNullOrEmpty(putUser)
                            ? $"{putUser}@"
                            : "") + $"{hostName.Trim()}:{jumpPort}";

                    // several sessions can go through the same proxy host and share
                    // one derived key: one jump host, one shared note - not one per session
                    if (!batch.Sites.Any(x => x.Key == candidate.JumpKey))
                    {
                        var jumpCandidate = new ImportCandidate
                        {
                            Key = candidate.JumpKey,
                            Implicit = true,
                            Site = new Site
                            {
                                Name = string.Format(L10n.T("atlama: {0}"), hostName.Trim()),
                                Protocol = Protocol.Sftp,
                                Host = hostName.Trim(),
                                Port = jumpPort,
                                Username = ImportText.ValidUser(putUser)
                                    ? putUser ?? ""
                                    : "",
                                Source = "putty",
                                SourceKey = candidate.JumpKey
                            }
                        };
                        jumpCandidate.Notes.Add(
                            L10n.T("PuTTY 'SSH ile proxy' ayarından türetildi"));
                        batch.Sites.Add(jumpCandidate);
                    }
                    routed = true;
                }
            }
            // This is reached for proxy types 1-5, and for type 6 when the proxy host is neither a
            // known session nor a usable host name.
            if (proxyType != 0 && !routed)
            {
                // HTTP, SOCKS, a local command, telnet, or an SSH proxy whose host
                // cannot be used: a site has no proxy setting, so the route
                // cannot be honoured. Import it locked.
                bool cmd = proxyType is 4 or 5;
                batch.Skip(raw, cmd ? L10n.T("yerel/telnet proxy komutu alınmadı") : L10n.T("proxy ayarı alınmadı (obnoTra'de site proxy'si olarak seçin)"));
                SshConfigImporter.Lock(candidate, cmd
                    ? L10n.T("komutla yönlendiriliyordu (komut alınmadı)")
                    : L10n.T("proxy üzerinden bağlanıyordu (proxy alınmadı)"), recoverable: true);
            }

            batch.Sites.Add(candidate);
        }

        // An SSH proxy pointing at a session that could not be imported is locked:
        // no jump host is made up for it.
        foreach ((ImportCandidate candidate, string sname, string? proxyUsername) in proxyChildren)
        {
            // Keys here are decoded session names. A proxy name that was decoded but whose session
            // was later skipped, or was "Default Settings", finds nothing here.
            var jump = batch.Sites.FirstOrDefault(x => x.Key == sname);
            // A session naming itself as its SSH proxy would route through itself, so it is locked
            // like a missing jump.
            if (jump is null || ReferenceEquals(jump, candidate))
                SshConfigImporter.Lock(candidate,
                    L10n.T("SSH proxy kayıtlı bir oturum ama o oturum alınamadı; atlama sunucusu kurulamadı"),
                    recoverable: true);
            else if (!string.IsNullOrEmpty(proxyUsername)
                && string.CompareOrdinal(proxyUsername, jump.Site.Username) != 0)
                // the ProxyUsername override is what PuTTY uses for authentication at the
                // jump host, so a different user there can never be honoured. Lock the
                // session instead of silently authenticating as the wrong account.
                SshConfigImporter.Lock(candidate,
                    L10n.T("SSH proxy oturumuna farklı kullanıcıyla bağlanıyor; atlama sunucusu kurulamadı"),
                    recoverable: true);
            else
                candidate.JumpKey = jump.Key;
        }
        return batch;
    }

    /// <summary>
    /// A session name is its registry key name: percent-escaped UTF-8. %2F is "/".
    /// Returns null when the escaping itself is broken (a stray % or invalid UTF-8).
    /// </summary>
    public static string? DecodeName(string raw)
    {
        // Overlong names are rejected before any bytes are buffered.
        if (raw.Length > 1_024)
            return null;
        var bytes = new List<byte>();
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '%')
            {
                // A '%' needs two hex digits after it. "ab%2" fails because i + 2 equals the
                // length, so the whole name is rejected instead of being partly decoded.
                if (i + 2 >= raw.Length || !Uri.IsHexDigit(raw[i + 1]) || !Uri.IsHexDigit(raw[i + 2]))
                    return null;
                // Escapes are collected as raw bytes rather than chars so that a multi-byte
                // character split across escapes decodes as one character. For example,
                // "caf%C3%A9" becomes the bytes 63 61 66 C3 A9, which decode to "café".
                bytes.Add(Convert.ToByte(raw[(i + 1)..(i + 3)], 16));
                i += 2;
            }
            else
                foreach (var b in System.Text.Encoding.UTF8.GetBytes(c.ToString()))
                    bytes.Add(b);
        }
        string name = ImportText.Decode(bytes.ToArray());
        // Names that ImportText.Clean rejects at 512 chars become null, and Parse skips them with
        // a reason.
        return ImportText.Clean(name, 512) ? name : null;
    }

    /// <summary>
    /// A value of the wrong registry kind is treated as absent, not converted.
    /// </summary>
    private static string? Get(Session s, string key) =>
        s.Values.TryGetValue(key, out object? v) && v is string text ? text : null;

    private static int? Int(Session s, string key) =>
        s.Values.TryGetValue(key, out object? v) && v is int i ? i : null;

    public sealed record Session(
        string RawName,
        IReadOnlyDictionary<string, object?> Values,
        bool Truncated = false);
}
