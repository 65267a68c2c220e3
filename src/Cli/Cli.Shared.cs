/*
 * Shared helpers for the command-line front end cover several jobs: connecting to a site, checking
 * remote paths and URLs, confirming destructive commands, and turning command-line flags into site
 * options. ConnectAsync reads per-site state from static dictionaries keyed by the Site instance
 * itself, so the password and WebDAV hint must be stored for the same object that is later
 * connected. EnsureRemoteRootAsync and RequireKnownTarget treat an unknown presence result as an
 * error rather than guessing. ApplySiteFlags checks each flag against the site's protocol and
 * attaches options only when something was set. TreeScan and SyncPlan hold per-side scan results
 * and the counts shared by diff and sync.
 */
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using FluentFTP;
using ObnoTra.Services.Importers;

namespace ObnoTra.Cli;

public static partial class Cli
{
    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly string HomeDir = ResolveHome();

    // ReferenceEquals: eşitlik alanlarıyla DEĞİL.
    private static readonly Dictionary<Site, string> _passwords =
        new(ReferenceEqualityComparer.Instance);

    private static readonly Dictionary<Guid, Site> _jumpSites = new();

    private static readonly Dictionary<Guid, string> _tokenFiles = new();

    /// <summary>
    /// Keyed by Site reference like _passwords, so the hint applies only to the exact Site object
    /// it was stored for. ConnectAsync copies the stored collection path into the site before
    /// connecting.
    /// </summary>
    private static readonly Dictionary<Site, string> _davHint =
        new(ReferenceEqualityComparer.Instance);

    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Opens the site's connection with the password the address was given, wrapped for
    /// reconnects as the GUI's sessions are; a client that fails to connect is disposed.
    /// </summary>
    internal static async Task<IRemoteClient> ConnectAsync(Site site, CancellationToken ct)
    {
        // A WebDAV address's path is handed on as the site's collection path.
        var dav = _davHint.TryGetValue(site, out var collection);
        // The hint overwrites RemotePath on every call, so each new connection starts again from
        // the address's own collection, even if an earlier call walked the path upward.
        if (dav) site.RemotePath = collection;
        // Each pass either returns a connected client or rethrows; the only other way round the
        // loop is to retry one level higher after a missing WebDAV collection.
        for (;;)
        {
            // A new client is built for every attempt because a failed one is disposed below. A
            // site with no stored password gets an empty string.
            var client = new ReconnectingClient(RemoteClientFactory.Create(site, _passwords.GetValueOrDefault(site, "")))
            { Enabled = App.Settings.AutoReconnect };
            client.Log += Log;
            try { await client.ConnectAsync(ct).ConfigureAwait(false); return client; }
            catch (Exception ex)
            {
                // Disposed before deciding whether to retry, so no attempt leaves an open client
                // behind, whether the exception is rethrown or not.
                await client.DisposeAsync().ConfigureAwait(false);
                // A WebDAV target that does not exist yet (mkdir, put, a new sync folder) starts
                // the session in its nearest existing parent collection.
                if (!dav || ex is not FileNotFoundException || RemotePath.Normalize(site.RemotePath) == "/") throw;
                // Example: for /a/b/new, a FileNotFoundException retries with /a/b, then /a. Once
                // the path normalizes to "/", the check above rethrows instead. The site's
                // RemotePath stays changed after this.
                site.RemotePath = RemotePath.Parent(RemotePath.Normalize(site.RemotePath));
            }
        }
    }

    /// <summary>
    /// Matched case-sensitively, so command names must be lower case to be found here.
    /// </summary>
    private static readonly HashSet<string> StrictPathCommands = new(StringComparer.Ordinal)
    {
        "mkdir","rm","mv","chmod","sync",
        "watch",
    };

    /// <summary>
    /// Only these four commands keep --include, --exclude and --case; ApplySiteFlags clears them
    /// for every other command.
    /// </summary>
    private static bool NeedsFilter(string cmd) => cmd is "get" or "put" or "sync" or "watch";

    /// <summary>
    /// Each flag maps to the value stored in SiteOptions.DataConnection. ApplySiteFlags rejects
    /// giving more than one of them.
    /// </summary>
    private static readonly (string Flag, string Value)[] DataFlags =
    {
        ("--passive", "Passive"),
        ("--active",  "Active"),
        ("--epsv",    "Epsv"),
        ("--eprt",    "Eprt"),
    };

    /// <summary>
    /// The host is lowercased, but username, bucket and container are kept as given. After
    /// PublishPaths.Norm, trailing slashes are trimmed and one is added back, so the key always
    /// ends in exactly one '/'. For example, a normalized "/" becomes "" and then "/".
    /// </summary>
    internal static string SiteRootKey(Site x, string p) => string.Concat($"{x.Protocol}|{x.Host.ToLowerInvariant()}|{x.Port}|{x.Username}|{x.S3Bucket}|{x.AzureContainer}|", Services.Publish.PublishPaths.Norm(p).TrimEnd('/'), "/");

    internal static void RequireKnownTarget(Probe p, string path)
    {
        // Only Unknown is refused; Exists and Absent both return, leaving the overwrite decision
        // to the caller. The thrown message carries the probe's cleaned reason.
        if (p.State == Presence.Unknown)
            throw new IOException(string.Format(
                L10n.T("Hedef doğrulanamadı: {0} — {1}; üzerine yazma olasılığı dışlanamadığı için taşıma yapılmadı."),
                Clean(path), p.Why));
    }

    /// <summary>
    /// Fields are joined with '|' as they are, with no escaping.
    /// </summary>
    internal static string QueueKey(string id, string name, int dir, string l, string r)
        => $"{id}|{name}|{dir}|{l}|{r}";

    /// <summary>
    /// Also true for anything LocalPathSafety.IsLinkPath reports as a link, even when File.Exists
    /// and Directory.Exists both say no.
    /// </summary>
    internal static bool LocalExists(string p)
        => File.Exists(p) || Directory.Exists(p) || LocalPathSafety.IsLinkPath(p);

    /// <summary>
    /// Suggests a free sibling name by appending " (n)" before the extension. The parent folder is
    /// listed only once, so the answer reflects that single listing.
    /// </summary>
    private static async Task<string> FreeRemoteNameAsync(IRemoteClient c, string remote, CancellationToken ct)
    {
        string dir = RemotePath.Parent(remote);
        string name = RemotePath.Name(remote);
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        // Names are compared through FoldName, so a candidate that differs from an existing entry
        // only in ways EquivalentKey folds away still counts as taken.
        HashSet<string> taken = (await RemoteClientChain.ListAllAsync(c, dir, ct))
            .Select(e => FoldName(e.Name))
            .ToHashSet(StringComparer.Ordinal);
        // Example: "report.txt" with "report (1).txt" already present yields "report (2).txt"; a
        // name with no extension yields "notes (1)". After 9999 candidates the method gives up
        // with an IOException.
        for (int n = 1; n < 10000; n++)
        {
            string candidate = $"{stem} ({n}){ext}";
            if (!taken.Contains(FoldName(candidate)))
                return RemotePath.Combine(dir, candidate);
        }
        throw new IOException(L10n.T("boş ad bulunamadı: ") + Clean(remote));
    }

    /// <summary>
    /// Checked before any work starts. --dry-run or --yes passes; otherwise it throws only when
    /// stdin is redirected, and an interactive run returns without error.
    /// </summary>
    internal static void RequireYesUpfront(Args a, string what)
    {
        if (a.Flag("--dry-run") || a.Flag("--yes")) return;
        if (Console.IsInputRedirected)
            throw new UsageException(string.Format(
                L10n.T("{0} yıkıcıdır; etkileşimsiz kipte açık onay gerekir: --yes ekleyin (önce --dry-run ile önizleyin)."),
                what));
    }

    /// <summary>
    /// Unlike RequireYesUpfront, --dry-run is not considered here. Redirected input returns false
    /// without prompting. The summary and prompt go to stderr, and a null read at end of input is
    /// judged as an empty answer by HostKeyTrust.AcceptsYes.
    /// </summary>
    internal static bool ConfirmDestructive(Args a, string summary)
    {
        if (a.Flag("--yes")) return true;
        if (Console.IsInputRedirected) return false;

        Console.Error.WriteLine(CleanText(summary));

        string proposal = L10n.T("Devam edilsin mi? (e/h) ");
        Console.Error.Write(proposal);
        string? answer = Console.ReadLine();
        return HostKeyTrust.AcceptsYes(answer ?? "", proposal);
    }

    /// <summary>
    /// Returns the path unchanged when it passes, without normalizing it. An empty path becomes
    /// "/". Empty segments such as in "a//b" are allowed; only "." and ".." segments, backslashes
    /// and characters flagged by ImportText.IsBadChar are refused.
    /// </summary>
    internal static string CleanRemote(string path, string what)
    {
        if (path.Length == 0) return "/";
        if (path.Any(ImportText.IsBadChar))
            throw new UsageException(string.Format(
                L10n.T("{0}: uzak yolda denetim ya da yön karakteri (CR/LF/NUL…) olamaz."), what));
        if (path.Contains('\\'))
            throw new UsageException(string.Format(
                L10n.T("{0}: uzak yolda '\\' kullanılmaz; klasör ayracı '/' olmalı."), what));
        foreach (string seg in path.Split('/'))
            if (seg is "." or "..")
                throw new UsageException(string.Format(
                    L10n.T("{0}: uzak yolda '.' / '..' kesimi olamaz (yol geçişi): {1}"), what, path));
        return path;
    }

    // Kesimler hem ham hem çözülmüş biçimde denetlenir.
    internal static void RejectDotSegments(string url)
    {
        // Strings without "://" are not checked. The path starts at the first '/' after the scheme
        // separator and stops before any '?' or '#'. For example, "%2e%2E" decodes to ".." and is
        // refused, while the raw segment is used only if decoding throws.
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0) return;
        int pathStart = url.IndexOf('/', scheme + 3);
        if (pathStart < 0) return;
        int q = url.IndexOfAny(new[] { '?', '#' }, pathStart);
        string path = q >= 0 ? url[pathStart..q] : url[pathStart..];
        foreach (string seg in path.Split('/'))
        {
            string decoded;
            try
            {
                decoded = System.Uri.UnescapeDataString(seg);
            }
            catch
            {
                decoded = seg;
            }
            if (decoded is "." or "..")
                throw new UsageException(
                    L10n.T("Adreste '.' / '..' kesimi olamaz (yol geçişi); tam yolu yazın:") + " " + Redact(url));
        }
    }

    internal static void RefuseRoot(string path, string what)
    {
        // The comparison is made after RemotePath.Normalize, so any spelling that normalizes to
        // "/" is refused.
        if (RemotePath.Normalize(path) == "/")
            throw new UsageException(string.Format(
                L10n.T("{0}: sunucunun kökü (/) üzerinde bu işlem yapılmaz."), what));
    }

    /// <summary>
    /// Builds the check that FencedWrite.RunAsync performs around op. If the connection no longer
    /// matches proofTaken, a reason is returned at once without walking the path; otherwise
    /// WalkChainAsync supplies the result for root and targets. What RunAsync does with a non-null
    /// reason is decided there.
    /// </summary>
    internal static Task FencedAsync(
        IRemoteClient c, FenceToken proofTaken, string root, IReadOnlyList<string> targets,
        Func<IRemoteClient, CancellationToken, Task> op, CancellationToken ct)
    {
        return FencedWrite.RunAsync(c, async (cl, t) =>
        {
            string? why;
            if (!FencedWrite.Same(cl, proofTaken))
                why = L10n.T("bağlantı doğrulamadan sonra yenilendi; kanıt eskidi, işlem yapılmadı");
            else
                why = await FencedWrite.WalkChainAsync(cl, root, targets, t).ConfigureAwait(false);
            return why;
        }, op, ct);
    }

    /// <summary>
    /// The single equivalence rule for names in this class, used by TreeScan lookups and
    /// FreeRemoteNameAsync.
    /// </summary>
    internal static string FoldName(string name) => MirrorPlan.EquivalentKey(name);

    internal static async Task<Probe> ProbeAsync(IRemoteClient c, string path, CancellationToken ct)
    {
        PresenceProbe p = await RemoteExistence.PresenceAsync(c, path, ct).ConfigureAwait(false);
        // Any PresenceState other than Exists or Absent becomes Unknown, so new or failure states
        // fall on the cautious side.
        Presence state = p.State switch
        {
            PresenceState.Exists => Presence.Exists,
            PresenceState.Absent => Presence.Absent,
            _ => Presence.Unknown,
        };
        return new Probe(state, p.Entry, Clean(p.Why));
    }

    /// <summary>
    /// Walks from the root one segment at a time; for example, "/a/b" probes "/a" and then "/a/b".
    /// It returns false only when allowMissing is set and a segment is absent. Unknown presence,
    /// links, non-folders and failed guard checks all throw.
    /// </summary>
    internal static async Task<bool> EnsureRemoteRootAsync(
        IRemoteClient c, string path, bool allowMissing,
        CancellationToken ct, bool leafMayBeFile = false)
    {
        string norm = RemotePath.Normalize(path);
        if (norm == "/") return true;

        string cur = "/";
        string[] segs = norm.Trim('/').Split('/');
        var guard = new WalkGuard(c, (p, tk) => RemoteClientChain.ListAllAsync(c, p, tk));
        for (int i = 0; i < segs.Length; i++)
        {
            cur = RemotePath.Combine(cur, segs[i]);
            Probe p = await ProbeAsync(c, cur, ct).ConfigureAwait(false);
            switch (p.State)
            {
                case Presence.Absent:
                    if (allowMissing) return false;
                    throw new IOException(L10n.T("Uzakta bulunamadı: ") + Clean(cur));
                case Presence.Unknown:
                    throw new IOException(string.Format(
                        L10n.T("Uzak yol doğrulanamadı: {0} — {1}; güvenlik için işlem yapılmadı."),
                        Clean(cur), p.Why));
            }
            // Links are refused at every level, including the last segment when leafMayBeFile is
            // set.
            if (p.Entry.IsLink)
                throw new IOException(string.Format(
                    L10n.T("Uzak yolda bağlantı (symlink) var: {0} — bağlantı üzerinden klasör işlemi yapılmaz."),
                    Clean(cur)));
            // A file is allowed only as the final segment and only with leafMayBeFile; the message
            // differs for the leaf and for an inner component.
            if (!p.Entry.IsDirectory
                && !(leafMayBeFile && i == segs.Length - 1))
                throw new IOException(i == segs.Length - 1
                    ? L10n.T("Uzak yol bir klasör değil (tek dosya için -r olmadan get): ") + Clean(cur)
                    : L10n.T("Uzak yolun bir bileşeni klasör değil: ") + Clean(cur));
            if (p.Entry.IsDirectory)
            {
                // One WalkGuard is used for the whole walk, and each folder entry is checked
                // against its parent. A file leaf skips this check.
                WalkCheck g = await guard.CheckAsync(RemotePath.Parent(cur), p.Entry, ct).ConfigureAwait(false);
                if (!g.Safe)
                    throw new IOException(string.Format(
                        L10n.T("Uzak yol doğrulanamadı: {0} — {1}; güvenlik için işlem yapılmadı."),
                        Clean(cur), g.Reason));
            }
        }
        return true;
    }

    internal static string LocalRootChecked(string local)
    {
        // Returns the validated path, or throws with the reason ValidateRootChain gave.
        return LocalPathSafety.ValidateRootChain(local, out string why)
            ?? throw new IOException(L10n.T("Yerel klasör reddedildi: ") + why);
    }

    private static bool IsFtp(Protocol p) => p is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit;

    private static void OnlyFor(bool ok, string flag, string kinds)
    {
        if (!ok)
            throw new UsageException(string.Format(L10n.T("{0} yalnız {1} adreslerinde geçerlidir."), flag, kinds));
    }

    /// <summary>
    /// Checks every flag against the site's protocol and throws UsageException on conflicts or bad
    /// values. It works on the existing Options or a fresh object, and assigns it back only when
    /// some option was set. Encoding is written straight to the site.
    /// </summary>
    internal static void ApplySiteFlags(Args a, Site s, string cmd)
    {
        Protocol proto = s.Protocol;
        SiteOptions opts = s.Options ?? new SiteOptions();
        bool changed = false;

        // Example: --passive --epsv together throws a message naming both flags.
        var data = DataFlags.Where(f => a.Flag(f.Flag)).ToList();
        if (data.Count > 1)
            throw new UsageException(string.Format(
                L10n.T("{0} birlikte kullanılamaz."), string.Join(" ile ", data.Select(d => d.Flag))));
        if (data.Count == 1)
        {
            OnlyFor(IsFtp(proto), data[0].Flag, "ftp:// ftps:// ftpsi://");
            opts.DataConnection = data[0].Value;
            changed = true;
        }

        if (a.Flag("--ascii") && a.Flag("--binary"))
            throw new UsageException(L10n.T("--ascii ile --binary birlikte kullanılamaz."));
        if (a.Flag("--ascii") || a.Flag("--binary"))
        {
            string flag = a.Flag("--ascii") ? "--ascii" : "--binary";
            OnlyFor(IsFtp(proto), flag, "ftp:// ftps:// ftpsi://");
            opts.TransferType = a.Flag("--ascii") ? "Ascii" : "Binary";
            changed = true;
        }

        string? encoding = a.Opt("--encoding");
        if (encoding != null)
        {
            OnlyFor(IsFtp(proto) || proto == Protocol.Sftp, "--encoding", "ftp:// ftps:// ftpsi:// sftp://");
            s.Encoding = ValidateEncoding(encoding);
        }

        string? serverType = a.Opt("--server-type");
        if (serverType != null)
        {
            OnlyFor(IsFtp(proto), "--server-type", "ftp:// ftps:// ftpsi://");
            opts.ServerType = OptionValues.Normalize(serverType, OptionValues.ServerType)
                ?? throw new UsageException(string.Format(
                    L10n.T("--server-type geçersiz: '{0}'. Geçerli değerler: {1}"),
                    Clean(serverType), string.Join(", ", OptionValues.ServerType)));
            changed = true;
        }

        if (a.Opt("--retry") != null)
        {
            opts.RetryAttempts = IntOpt(a, "--retry", 0, 20, 2);
            changed = true;
        }
        if (a.Opt("--retry-delay") != null)
        {
            opts.RetryDelaySec = IntOpt(a, "--retry-delay", 0, 3600, 5);
            changed = true;
        }

        if (a.Flag("--ipv4") && a.Flag("--ipv6"))
            throw new UsageException(L10n.T("--ipv4 ile --ipv6 birlikte kullanılamaz."));
        if (a.Flag("--ipv4") || a.Flag("--ipv6"))
        {
            opts.AddressFamily = a.Flag("--ipv4") ? "IPv4" : "IPv6";
            changed = true;
        }

        string? perm = a.Opt("--default-perm");
        if (perm != null)
        {
            OnlyFor(IsFtp(proto) || proto == Protocol.Sftp, "--default-perm", "ftp:// ftps:// ftpsi:// sftp://");
            // "644:755" sets the file and folder permissions; "644" sets only the file permission.
            // More than two parts, or any part UploadPerm rejects, throws.
            string[] parts = perm.Split(':');
            if (parts.Length > 2 || parts.Any(p => !OptionValues.UploadPerm(p).HasValue))
                throw new UsageException(string.Format(
                    L10n.T("--default-perm 'DOSYA[:KLASÖR]' biçiminde sekizli izin bekler (ör. 644 ya da 644:755; en çok 0777, özel bit yok): {0}"),
                    Clean(perm)));
            opts.DefaultFilePerm = parts[0];
            if (parts.Length == 2) opts.DefaultDirPerm = parts[1];
            changed = true;
        }

        if (a.Flag("--safe-upload-ftp"))
        {
            OnlyFor(IsFtp(proto), "--safe-upload-ftp", "ftp:// ftps:// ftpsi://");
            opts.SafeUploadFtp = true;
            changed = true;
        }

        string? nameCase = a.Opt("--name-case");
        if (nameCase != null)
        {
            opts.NameCase = OptionValues.Normalize(nameCase, OptionValues.NameCase)
                ?? throw new UsageException(string.Format(
                    L10n.T("--name-case geçersiz: '{0}'. Geçerli değerler: asis, lower, upper"), Clean(nameCase)));
            changed = true;
        }

        if (a.Flag("--recycle"))
        {
            opts.RecycleEnabled = true;
            changed = true;
        }
        if (a.Flag("--hidden"))
        {
            opts.ShowHidden = true;
            changed = true;
        }

        string? include = a.Opt("--include");
        string? exclude = a.Opt("--exclude");
        string? listFlags = a.Opt("--list-flags");
        bool caseSensitive = a.Flag("--case");
        bool filtered = NeedsFilter(cmd);
        // For commands that do not filter, include, exclude and case are dropped here, so they
        // never reach the filter; --list-flags is still honored.
        if (!filtered)
        {
            include = null;
            exclude = null;
            caseSensitive = false;
        }

        if (listFlags != null)
        {
            OnlyFor(IsFtp(proto), "--list-flags", "ftp:// ftps:// ftpsi://");
            if (!RemoteListFlags.TryMap(listFlags, out FtpListOption _, out string? why))
                throw new UsageException("--list-flags: " + why);
        }

        // Any existing filter is replaced. For a filtering command with no patterns and no list
        // flags, a filter with Enabled false is still written, and changed becomes true.
        if (filtered || listFlags != null)
        {
            // Each pattern is validated with the chosen case mode; a null pattern is passed to
            // Validate as is.
            foreach ((string flag, string? value) in new[] { ("--include", include), ("--exclude", exclude) })
            {
                IReadOnlyList<string> errors = TransferFilter.Validate(value, caseSensitive);
                if (errors.Count > 0)
                    throw new UsageException(flag + ": " + string.Join("; ", errors));
            }
            opts.Filter = new SiteFilter
            {
                Enabled = !string.IsNullOrWhiteSpace(include) || !string.IsNullOrWhiteSpace(exclude) || listFlags != null,
                ApplyToFolders = true,
                ApplyToFiles = true,
                CaseSensitive = caseSensitive,
                Include = include,
                Exclude = exclude,
                RemoteListFlags = listFlags,
            };
            changed = true;
        }

        if (changed) s.Options = opts;
    }

    /// <summary>
    /// Trims first and refuses an empty name, one longer than 40 characters, or one with control
    /// characters. AUTO in any letter case is stored as "AUTO", and ASCII names are returned as
    /// typed. Any other name must be accepted by Encoding.GetEncoding and is returned in its
    /// trimmed spelling.
    /// </summary>
    private static string ValidateEncoding(string name)
    {
        string n = name.Trim();
        if (n.Length == 0 || n.Length > 40 || n.Any(char.IsControl))
            throw new UsageException(L10n.T("--encoding geçersiz."));
        if (RemoteEncoding.IsAuto(n) || RemoteEncoding.IsAscii(n))
            return n.ToUpperInvariant() == "AUTO" ? "AUTO" : n;
        try
        {
            Encoding.GetEncoding(n);
        }
        catch (Exception)
        {
            throw new UsageException(string.Format(
                L10n.T("--encoding bilinmiyor: '{0}' (ör. UTF-8, windows-1254, iso-8859-9, AUTO)"), Clean(n)));
        }
        return n;
    }

    /// <summary>
    /// Holds one side's scan of a tree. Files and Dirs are keyed by the FoldName of the relative
    /// path, and Ok and Notes record whether the scan finished and why not.
    /// </summary>
    internal sealed class TreeScan
    {
        // Ad anahtarına (FoldName) göre.
        public readonly Dictionary<string, (long Size, DateTime? Time)> Files = new(StringComparer.Ordinal);
        public readonly HashSet<string> Dirs = new(StringComparer.Ordinal);

        public readonly List<string> SkippedPrefixes = new();
        public int Filtered;
        public int Blocked;
        public void Skip(string rel)
        {
            SkippedPrefixes.Add(Cli.FoldName(rel));
        }
        /// <summary>
        /// Matches the skipped key itself or anything beneath it. For example, a skipped "a/b"
        /// covers "a/b" and "a/b/c" but not "a/bc". Each call scans the whole list.
        /// </summary>
        public bool UnderSkipped(string rel)
        {
            string k = Cli.FoldName(rel);
            foreach (string s in SkippedPrefixes)
                if (k.Equals(s, StringComparison.Ordinal) || k.StartsWith(s + "/", StringComparison.Ordinal)) return true;
            return false;
        }
        public bool Ok = true;
        public readonly List<string> Notes = new();
    }

    /// <summary>
    /// One planned action: its kind, relative path, size, and source modification time when known.
    /// </summary>
    internal sealed record SyncAct(ActKind Kind, string Rel, long Size, DateTime? SrcTime);

    /// <summary>Karşılaştırma planı (diff/sync ortak).</summary>
    internal sealed partial class SyncPlan
    {
        public int Same;
        public int Undecided;
        public bool RemoteRootMissing;
        public int Uncertain;
        public int HiddenKept;
        public string? DeleteRefused;
        /// <summary>
        /// True when either side's scan is not Ok or any item was uncertain. Blocked and Filtered
        /// add up the Local and Remote scans.
        /// </summary>
        public bool Incomplete => !Local.Ok || !Remote.Ok || Uncertain > 0;
        public int Blocked => Local.Blocked + Remote.Blocked;
        public int Filtered => Local.Filtered + Remote.Filtered;
    }
}
