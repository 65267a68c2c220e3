/*
 * Uploads many local files to an SFTP site as one gzip-compressed tar archive: the archive goes
 * into a private, randomly named staging folder under the target, is extracted there with a shell
 * command over SSH, and each extracted top-level entry is then renamed into the target folder.
 * CreatePlan groups the queued items by their first path segment under the target. Any group that
 * fails a check goes to a Fallback list for the ordinary upload path. RunAsync probes the server,
 * checks ownership and permissions along the target path, builds the archive with BuildArchive,
 * then uploads, extracts and moves, and tries to remove the staging folder in its finally block.
 * RunAsync also removes groups from the Plan it is given when they appear on the server after
 * planning. ToQueue and Unqueued turn a finished RunResult back into the items that still need the
 * ordinary queue, or that were left unhandled.
 */
using System.ComponentModel;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using Microsoft.Win32.SafeHandles;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using ObnoTra.Services.Importers;

namespace ObnoTra.Services;

/// <summary>
/// Çok sayıda dosyayı tek bir tar.gz arşivi olarak yükler, sunucuda özel bir hazırlık
/// klasöründe açar ve öğeleri hedefe taşır.
/// </summary>
public static class CompressedUpload
{
    /// <summary>
    /// Lower bound on archived files; below it both CreatePlan and RunAsync give up on compression
    /// and hand every grouped item to the ordinary path.
    /// </summary>
    public const int MinFiles = 2;
    /// <summary>
    /// Limit on files per archive, checked group by group in CreatePlan against a running total.
    /// </summary>
    public const int MaxFiles = 100000;
    /// <summary>
    /// Byte limit per archive, 4294967296 = 2^32 bytes (4 GiB), checked per group in CreatePlan and
    /// again per file while BuildArchive writes.
    /// </summary>
    public const long MaxBytes = 4294967296L;
    /// <summary>
    /// CreatePlan appends 12 random lowercase hex characters to this prefix to name the staging
    /// folder, and refuses any top-level upload name that starts with it.
    /// </summary>
    public const string StagePrefix = ".obnotra-sya-";
    /// <summary>
    /// File name of the archive inside the staging folder (Plan.ArchivePath).
    /// </summary>
    public const string ArchiveName = "a.tar.gz";
    /// <summary>
    /// Folder inside the staging folder that tar extracts into; groups are renamed out of it one by
    /// one.
    /// </summary>
    public const string ExtractName = "x";
    /// <summary>
    /// Fails unless both tar and gzip are found on the PATH. On success, the last line of its
    /// output is the numeric user id, which ParseUid reads and RunAsync uses for ownership checks.
    /// </summary>
    public const string ProbeCommand = "command -v tar >/dev/null 2>&1 && command -v gzip >/dev/null 2>&1 && id -u";
    /// <summary>
    /// Prefix of the local temporary archive; IsLocalArchiveName and PurgeStaleLocalArchives
    /// recognise leftover files by it.
    /// </summary>
    internal const string LocalArchivePrefix = "sya-";

    /// <summary>
    /// Resolves the final path of an open handle. Comparing it with the expected path reveals
    /// symlinks or junctions that were swapped in after planning.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    /// <summary>
    /// Called directly so that a directory can be opened (backup semantics flag) and turned into a
    /// handle for GetFinalPathNameByHandleW.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    /// <summary>
    /// Limit on the remote tar run; when it elapses without an exit status, ExecAsync reports
    /// TimedOut.
    /// </summary>
    internal static TimeSpan ExtractTimeout { get; set; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Creates the file-transfer client used for listing, uploading, sizing and renaming. The SSH
    /// command client comes from RemoteArchive.SshFactory instead.
    /// </summary>
    internal static Func<Site, string?, IRemoteClient> ClientFactory { get; set; } = RemoteClientFactory.Create;
    /// <summary>
    /// Combined byte budget for stdout plus stderr of one remote command. Exceeding it disconnects
    /// SSH and marks the result as Overflow.
    /// </summary>
    internal static int ExecOutputBudget { get; set; } = 1024 * 1024;
    /// <summary>
    /// Longest wait for disconnecting or disposing a client; after it the close is left running and
    /// no longer awaited.
    /// </summary>
    internal static TimeSpan SshCloseTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Default minimum age for leftover local archives; PurgeStaleLocalArchives takes the threshold
    /// as its own parameter.
    /// </summary>
    internal static readonly TimeSpan LocalArchiveMinAge = TimeSpan.FromHours(24);

    /// <summary>
    /// One top-level name under the target together with every file that lands beneath it. It is
    /// moved into place by a single rename after extraction.
    /// </summary>
    public sealed class Group
    {
        /// <summary>
        /// True when the local root is a directory. For a single-file root, the root's parent
        /// folder is the one whose final path is checked.
        /// </summary>
        public bool IsDir { get; init; }
        /// <summary>
        /// Explicit directory mode from the site options, or null to derive one from the server
        /// umask in DirModeFor.
        /// </summary>
        public int? DirPerm { get; init; }
        /// <summary>
        /// Negative sizes count as zero, so an unknown size never lowers the total.
        /// </summary>
        public long Bytes => Files.Sum(f => Math.Max(0L, f.Size));
        /// <summary>
        /// First path segment below the target; also the name used for the directory entry, the
        /// rename and the Moved/NotMoved lists.
        /// </summary>
        public string TopName { get; init; } = "";
        public string LocalRoot { get; init; } = "";
        /// <summary>
        /// Final path of the root (or of its parent, for a file) with any long-path prefix removed.
        /// It is resolved at plan time and compared again in BuildArchive.
        /// </summary>
        public string RootFinal { get; init; } = "";
        public List<TransferItem> Files { get; } = new();
    }

    /// <summary>
    /// Output of CreatePlan. Each input item ends up either in one Group or in Fallback, and
    /// FilePerms holds entries only for items of accepted groups.
    /// </summary>
    public sealed class Plan
    {
        public required Site Site { get; init; }
        public required string RemoteDir { get; init; }
        /// <summary>
        /// Empty until CreatePlan sets it to the target plus StagePrefix and a random suffix;
        /// ArchivePath and ExtractDir are derived from it.
        /// </summary>
        public string StageDir { get; init; } = "";
        public string ArchivePath => StageDir + "/" + ArchiveName;
        public string ExtractDir => StageDir + "/" + ExtractName;
        /// <summary>Sıkıştırma yapılmıyorsa nedeni.</summary>
        public string? Refusal { get; set; }
        /// <summary>Sıkıştırılacak gruplar.</summary>
        public List<Group> Groups { get; } = new();
        /// <summary>Olağan yükleme yolundan gidecek öğeler.</summary>
        public List<TransferItem> Fallback { get; } = new();
        /// <summary>
        /// One line per refused top-level name, in the form "name: reason", with hazardous
        /// characters made visible.
        /// </summary>
        public List<string> Notes { get; } = new();
        /// <summary>
        /// Keyed by reference, so two equal-looking TransferItem objects stay separate. The value
        /// is the explicit file mode, or null to use the umask default.
        /// </summary>
        public Dictionary<TransferItem, int?> FilePerms { get; } = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// A single timestamp policy for the whole archive; false adds tar's -m option so extracted
        /// files get the extraction time.
        /// </summary>
        public bool KeepTimes { get; set; } = true;
        public int FileCount => Groups.Sum(g => g.Files.Count);
        public long TotalBytes => Groups.Sum(g => g.Bytes);
        /// <summary>
        /// False when there is a refusal or when every group was turned away.
        /// </summary>
        public bool CanRun => Refusal is null && Groups.Count > 0;
        /// <summary>
        /// Rebuilt on each read; throws ArgumentException if either path is not absolute or is not
        /// usable in a shell command.
        /// </summary>
        public string ExtractCommand => BuildExtractCommand(ArchivePath, ExtractDir, KeepTimes);
        public IEnumerable<TransferItem> AllItems => Groups.SelectMany(g => g.Files).Concat(Fallback);
    }

    /// <summary>
    /// Thrown while archiving when a local source has become a link or resolves to an unexpected
    /// path. RunAsync maps it to RunResult.SourceChanged, which stops FallbackAll from re-queuing
    /// everything.
    /// </summary>
    public sealed class SourceChangedException : IOException
    {
        public SourceChangedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>İstemci aşamaları.</summary>
    public enum Phase { Probe, Check, Archive, Upload, Extract, Move, Cleanup }

    /// <summary>
    /// Outcome of RunAsync, read by ToQueue and Unqueued to decide what the ordinary queue still
    /// has to upload.
    /// </summary>
    public sealed class RunResult
    {
        /// <summary>
        /// Set only when the move loop finishes with no group left in NotMoved.
        /// </summary>
        public bool Ok { get; set; }
        /// <summary>
        /// Cleared once the staging folder is created. The cleanup sets it back to true if the
        /// folder was removed and neither the archive upload nor the extraction folder had been
        /// started.
        /// </summary>
        public bool NothingWritten { get; set; } = true;
        public int FilesMoved { get; set; }
        public List<string> Moved { get; } = new();
        public List<string> NotMoved { get; } = new();
        /// <summary>Önizlemeden sonra hedefte belirdiği için olağan yüklemeye bırakılan öğeler.</summary>
        public List<TransferItem> LateFallback { get; } = new();
        /// <summary>
        /// Set when SSH works but the server offers no usable POSIX shell, tar/gzip or user id.
        /// </summary>
        public bool NoShell { get; set; }
        public bool Cancelled { get; set; }
        public bool SourceChanged { get; set; }
        /// <summary>
        /// The whole plan may go through the ordinary upload only when nothing reached the server
        /// and the run was neither cancelled nor stopped by a changed source.
        /// </summary>
        public bool FallbackAll => NothingWritten && !Cancelled && !SourceChanged;
        public string Error { get; set; } = "";
        public long ArchiveBytes { get; set; }
        /// <summary>Sunucuda kalan hazırlık klasörü; gerektiğinde elle silinebilir.</summary>
        public string? LeftStage { get; set; }
    }

    /// <summary>
    /// Builds a plan without touching the server: items come with their local root, and remoteNames
    /// is the current listing of the target (null if it could not be read). Refused items always
    /// end in Fallback with a note, so the caller loses nothing.
    /// </summary>
    public static Plan CreatePlan(Site site, Settings settings, string remoteDir,
        IReadOnlyList<(TransferItem, string)> items, IReadOnlyCollection<string>? remoteNames,
        Action<LogLevel, string>? log = null)
    {
        // Runs before any remote path is read below, so the checks and the later IsTransformed
        // tests see the prepared items.
        QueuePrep.Prepare(items.Select(i => i.Item1).ToList(), settings, log);
        var siteOpts = SiteOptions.Effective(site, settings);
        var dir = RemotePath.Normalize(remoteDir);
        // Six random bytes give a 12-character lowercase hex suffix, for example
        // ".obnotra-sya-3fa09c11b2e4" under the target.
        var plan = new Plan
        {
            Site = site,
            RemoteDir = dir,
            StageDir = RemotePath.Combine(dir,
                StagePrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant()),
        };
        // Plan-wide checks in order, first reason wins. Without a listing, name conflicts at the
        // target cannot be checked, so the plan is refused too.
        plan.Refusal = SiteRefusal(site) ?? DirRefusal(dir)
            ?? (remoteNames is null ? L10n.T("hedef klasör listelenemedi; çakışma denetlenemediği için sıkıştırma yapılmaz") : null);
        if (plan.Refusal is not null)
        {
            // Whole batch goes to the ordinary path; Groups stays empty, so CanRun is false.
            plan.Fallback.AddRange(items.Select(i => i.Item1));
            return plan;
        }

        // Effective options are cached per site id and pinned preset, so SiteOptions.Effective
        // runs once per distinct pair instead of once per item.
        var effCache = new Dictionary<(Guid, object?), EffectiveSiteOptions>();
        EffectiveSiteOptions EffOf(TransferItem it)
        {
            var key = (it.Site.Id, (object?)it.Site.Options?.PinnedPreset?.Preset);
            if (!effCache.TryGetValue(key, out var eff))
            {
                return effCache[key] = SiteOptions.Effective(it.Site, settings);
            }
            return eff;
        }

        // Safe to dereference: a null listing was refused above. Names are folded with
        // RemoteExistence.FoldName so they compare the same way as the top names below.
        var existing = new HashSet<string>(remoteNames!.Select(RemoteExistence.FoldName), StringComparer.Ordinal);
        // Only a relative recycle folder name can clash with a top-level name; an absolute recycle
        // path is ignored here.
        string? recycle = siteOpts.RecycleDir.StartsWith('/') ? null : siteOpts.RecycleDir;
        // One entry per equivalent top name, in first-seen order, each with its first local root
        // and the first refusal met.
        var tops = new List<(string Top, string Root, List<TransferItem> Items, string? Refusal)>();
        var topIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // For the root target the prefix is "/", so "/a/b" yields "a/b"; otherwise it is the
        // target plus "/".
        var prefix = dir == "/" ? "/" : dir + "/";

        foreach (var (item, root) in items)
        {
            var path = RemotePath.Normalize(item.RemotePath);
            string? bad = null;
            string top;
            // Items outside the target, or equal to it, get a key starting with NUL so they never
            // merge with a real top name; DisplayName strips it again. Example: target "/srv/www"
            // with item "/srv/x" gives top "\0/srv/x".
            if (!path.StartsWith(prefix, StringComparison.Ordinal) || path.Length == prefix.Length)
            {
                top = "\0" + path;
                bad = L10n.T("hedef klasörün dışında");
            }
            else if (item.RemotePath.IndexOfAny(new[] { '\\', '\0' }) >= 0
                     || item.RemotePath.Split('/').Any(x => x is "." or ".."))
            {
                top = path.Substring(prefix.Length).Split('/')[0];
                bad = L10n.T("arşive uygun olmayan ad (denetim/görünmez karakter, '..' ya da ters bölü)");
            }
            else
            {
                top = path.Substring(prefix.Length).Split('/')[0];
            }
            // Top names are merged by MirrorPlan.EquivalentKey, so names that key the same form
            // one group under the spelling seen first.
            var key = MirrorPlan.EquivalentKey(top);
            if (!topIndex.TryGetValue(key, out var idx))
            {
                idx = tops.Count;
                topIndex[key] = idx;
                tops.Add((top, root, new List<TransferItem>(), bad));
            }
            // The tuple is a copy: the Items list is shared by reference, but a changed Refusal
            // only takes effect through the write-back below.
            var entry = tops[idx];
            entry.Items.Add(item);
            // Two different local roots mapping to one top name are refused, compared
            // case-insensitively.
            if (entry.Refusal is null && !string.Equals(entry.Root, root, StringComparison.OrdinalIgnoreCase))
            {
                entry.Refusal = L10n.T("aynı ada düşen birden çok yerel öğe");
            }
            if (entry.Refusal is null)
            {
                // First reason is kept. The current item's own fault comes first, otherwise
                // EntryRefusal checks its whole relative path and local location.
                entry.Refusal = bad ?? EntryRefusal(path.Substring(prefix.Length), item, root);
            }
            tops[idx] = entry;
        }

        var candidates = new List<(string Top, string Root, List<TransferItem> Items, bool KeepTimes, int? DirPerm, string RootFinal)>();
        foreach (var (top, root, members, topRefusal) in tops)
        {
            var why = topRefusal;
            // A name already at the target leaves the group to the ordinary path, which applies
            // its own overwrite rules.
            if (why is null && existing.Contains(RemoteExistence.FoldName(top)))
            {
                why = L10n.T("hedefte aynı adda öğe var (normal yükleme kuralları uygulanır)");
            }
            // Names that look like a staging folder or a local temp name are never archived.
            if (why is null && (top.StartsWith(StagePrefix, StringComparison.Ordinal) || LocalStaging.IsTempName(top)))
            {
                why = L10n.T("obnoTra geçici adı");
            }
            if (why is null && recycle is not null
                && string.Equals(MirrorPlan.EquivalentKey(top), MirrorPlan.EquivalentKey(recycle), StringComparison.Ordinal))
            {
                why = L10n.T("çöp kutusu klasörü");
            }
            // A root that is a symlink or junction is not followed into the archive.
            if (why is null && LocalPathSafety.IsLinkPath(root))
            {
                why = L10n.T("bağlantı (symlink/junction) arşive alınmaz");
            }

            var keepTimes = true;
            int? dirPerm = null;
            // Every member must share the first member's timestamp and directory-permission
            // policy, because the archive carries one of each per group. File permissions may
            // differ and are recorded per item.
            if (why is null)
            {
                var first = EffOf(members[0]);
                keepTimes = first.PreserveUploadTimestamp;
                dirPerm = first.DefaultDirPerm;
                foreach (var member in members)
                {
                    var eff = EffOf(member);
                    if (eff.PreserveUploadTimestamp != keepTimes || eff.DefaultDirPerm != dirPerm)
                    {
                        why = L10n.T("öğelerin izin ya da zaman damgası politikası farklı (normal yükleme kuralları uygulanır)");
                        break;
                    }
                    // Filled as members are checked, and removed again below if the group is
                    // refused later.
                    plan.FilePerms[member] = eff.DefaultFilePerm;
                }
            }

            if (why is null)
            {
                // seen maps an equivalence key to its relative path and whether any item behind it
                // was transformed. A repeated key is a collision when the exact path repeats or
                // either item was transformed; other differing spellings pass.
                var seen = new Dictionary<string, (string Rel, bool Transformed)>(StringComparer.Ordinal);
                var dirKeys = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var member in members)
                {
                    var rel = RemotePath.Normalize(member.RemotePath).Substring(prefix.Length);
                    var relKey = MirrorPlan.EquivalentKey(rel);
                    var transformed = QueuePrep.IsTransformed(member);
                    if (seen.TryGetValue(relKey, out var prior) && (prior.Rel == rel || prior.Transformed || transformed))
                    {
                        why = L10n.T("aynı nihai ada düşen birden çok dosya (normal kuyruğun çakışma kuralı uygulanır)");
                        break;
                    }
                    // When the key was not present, prior is the default value, so
                    // prior.Transformed is false.
                    seen[relKey] = (rel, prior.Transformed | transformed);
                    // Records every parent folder of the file, for example "a/b/c.txt" adds "a"
                    // and "a/b".
                    for (var slash = rel.IndexOf('/'); slash >= 0; slash = rel.IndexOf('/', slash + 1))
                    {
                        dirKeys.TryAdd(MirrorPlan.EquivalentKey(rel.Substring(0, slash)), rel.Substring(0, slash));
                    }
                }
                // A file whose key equals a folder's key clashes under the same conditions, for
                // example a file "a/b" next to a file "a/b/c".
                if (why is null && seen.Any(f => dirKeys.TryGetValue(f.Key, out var dirRel)
                                                 && (dirRel == f.Value.Rel || f.Value.Transformed)))
                {
                    why = L10n.T("aynı nihai ada düşen birden çok dosya (normal kuyruğun çakışma kuralı uygulanır)");
                }
            }

            var rootFinal = "";
            var isDir = Directory.Exists(root);
            if (why is null)
            {
                try
                {
                    // Resolves the root folder, or the parent of a single-file root, to its final
                    // path. BuildArchive must later find the same path.
                    rootFinal = StripLong(isDir
                        ? FinalPathOfDirectory(root)
                        : FinalPathOfDirectory(Path.GetDirectoryName(Path.GetFullPath(root))!));
                }
                catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException or ArgumentException)
                {
                    why = L10n.T("yerel klasörün gerçek yolu okunamadı");
                }
            }

            // A refused group returns its items to Fallback and drops their recorded file
            // permissions.
            if (why is not null)
            {
                foreach (var member in members)
                {
                    plan.FilePerms.Remove(member);
                }
                plan.Fallback.AddRange(members);
                plan.Notes.Add(DisplayName(top) + ": " + why);
            }
            else
            {
                candidates.Add((top, root, members, keepTimes, dirPerm, rootFinal));
            }
        }

        // Majority vote by file count, ties keep timestamps; for example 30 files keeping and 30
        // not keeping gives true. Groups with the losing policy are refused in the next loop.
        plan.KeepTimes = candidates.Where(x => x.KeepTimes).Sum(x => x.Items.Count)
                         >= candidates.Where(x => !x.KeepTimes).Sum(x => x.Items.Count);

        var fileCount = 0;
        long byteCount = 0;
        foreach (var (top, root, members, keepTimes, dirPerm, rootFinal) in candidates)
        {
            string? why = null;
            if (keepTimes != plan.KeepTimes)
            {
                why = L10n.T("öğelerin izin ya da zaman damgası politikası farklı (normal yükleme kuralları uygulanır)");
            }
            var bytes = members.Sum(i => Math.Max(0L, i.Size));
            // Limits are cumulative in candidate order, so one large group can be refused while a
            // later smaller one still fits. Example: 3 GiB accepted, 2 GiB refused, 0.5 GiB
            // accepted.
            if (why is null && (fileCount + members.Count > MaxFiles || byteCount + bytes > MaxBytes))
            {
                why = string.Format(L10n.T("sınır aşılıyor (en çok {0} dosya / {1})"), MaxFiles, Format.Size(MaxBytes));
            }
            if (why is not null)
            {
                foreach (var member in members)
                {
                    plan.FilePerms.Remove(member);
                }
                plan.Fallback.AddRange(members);
                plan.Notes.Add(DisplayName(top) + ": " + why);
            }
            else
            {
                fileCount += members.Count;
                byteCount += bytes;
                // IsDir is read from disk again here instead of reusing the earlier check.
                var group = new Group
                {
                    TopName = top,
                    LocalRoot = root,
                    IsDir = Directory.Exists(root),
                    RootFinal = rootFinal,
                    DirPerm = dirPerm,
                };
                group.Files.AddRange(members);
                plan.Groups.Add(group);
            }
        }

        // Checked after all groups are settled. Too few files refuses the whole plan and appends
        // the grouped items after the earlier fallbacks.
        if (plan.FileCount < MinFiles)
        {
            plan.Refusal = string.Format(L10n.T("sıkıştırılacak dosya sayısı {0}'den az"), MinFiles);
            foreach (var group in plan.Groups)
            {
                plan.Fallback.AddRange(group.Files);
            }
            plan.Groups.Clear();
            plan.FilePerms.Clear();
        }
        return plan;
    }

    /// <summary>
    /// Returns the first site-level reason against compression, or null. Code page 65001 is UTF-8,
    /// which the archive names require.
    /// </summary>
    public static string? SiteRefusal(Site site)
    {
        if (site.Protocol != Protocol.Sftp)
        {
            return L10n.T("yalnız SFTP destekleniyor");
        }
        if (!site.AllowServerCommands)
        {
            return L10n.T("bu site için sunucu komutu izni kapalı (Site Yöneticisi → Gelişmiş)");
        }
        var jump = RemoteArchive.JumpRefusal(site);
        if (jump is not null)
        {
            return jump;
        }
        if (RemoteEncoding.ForSftp(site.Encoding).CodePage != 65001)
        {
            return L10n.T("site ad kodlaması UTF-8 değil");
        }
        return null;
    }

    /// <summary>
    /// The target must be absolute, safe for shell quoting and display, and at most 3000 UTF-8
    /// bytes.
    /// </summary>
    public static string? DirRefusal(string dir)
    {
        if (!dir.StartsWith('/'))
        {
            return L10n.T("hedef klasör mutlak yol değil");
        }
        if (ShellQuote.IsHostile(dir) || HasDisplayHazard(dir))
        {
            return L10n.T("hedef klasör adı sunucu komutuna uygun olmayan karakter içeriyor");
        }
        if (Encoding.UTF8.GetByteCount(dir) > 3000)
        {
            return L10n.T("hedef klasör yolu çok uzun");
        }
        return null;
    }

    /// <summary>
    /// Rejects a relative path over 4000 UTF-8 bytes or with an unsafe segment. Also rejects a
    /// local file that is neither the root itself nor under it, compared case-insensitively. The
    /// separator is appended, so root "C:\Docs" accepts "C:\Docs\a.txt" but not "C:\Docs2\a.txt".
    /// </summary>
    internal static string? EntryRefusal(string rel, TransferItem item, string root)
    {
        if (Encoding.UTF8.GetByteCount(rel) > 4000)
        {
            return L10n.T("yol çok uzun");
        }
        foreach (var seg in rel.Split('/'))
        {
            if (!SafeSegment(seg))
            {
                return L10n.T("arşive uygun olmayan ad (denetim/görünmez karakter, '..' ya da ters bölü)");
            }
        }
        var local = Path.GetFullPath(item.LocalPath);
        var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(local, top, StringComparison.OrdinalIgnoreCase)
            && !local.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return L10n.T("yerel kaynak seçilen klasörün dışında");
        }
        return null;
    }

    /// <summary>
    /// A single name must be non-empty, not a dot name, free of separators and NUL and of display
    /// hazards, and at most 255 UTF-8 bytes.
    /// </summary>
    public static bool SafeSegment(string seg)
    {
        if (string.IsNullOrEmpty(seg) || seg is "." or "..")
        {
            return false;
        }
        if (seg.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
        {
            return false;
        }
        if (HasDisplayHazard(seg))
        {
            return false;
        }
        return Encoding.UTF8.GetByteCount(seg) <= 255;
    }

    /// <summary>
    /// Hazardous means rejected by ImportText.IsBadChar, or a soft hyphen (U+00AD), which usually
    /// renders invisibly.
    /// </summary>
    public static bool HasDisplayHazard(string s)
    {
        foreach (var c in s)
        {
            if (ImportText.IsBadChar(c) || c == '\u00AD')
            {
                return true;
            }
        }
        return false;
    }

    private static string DisplayName(string top)
        => Visible(top.StartsWith('\0') ? top.Substring(1) : top);

    public static string Visible(string s)
    {
        if (!HasDisplayHazard(s))
        {
            return s;
        }
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
        {
            if (HasDisplayHazard(c.ToString()))
            {
                sb.Append("\\u").Append(((int)c).ToString("X4"));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Checks both paths first and throws rather than build a command from an unsuitable path.
    /// "umask 000" lets the modes stored in the archive apply unchanged, -o skips restoring stored
    /// owners, and -m is added only when timestamps are not kept.
    /// </summary>
    public static string BuildExtractCommand(string archive, string destDir, bool keepTimes)
    {
        foreach (var path in new[] { archive, destDir })
        {
            if (!path.StartsWith('/') || ShellQuote.IsHostile(path) || HasDisplayHazard(path))
            {
                throw new ArgumentException(L10n.T("sunucu komutuna uygun olmayan yol"));
            }
        }
        return "umask 000; tar -x -o -z " + (keepTimes ? "" : "-m ") + "-f " + ShellQuote.Arg(archive)
               + " -C " + ShellQuote.Arg(destDir);
    }

    /// <summary>
    /// Explicit permission, otherwise 438 (octal 0666) minus the umask bits, then clipped to nine
    /// bits. With umask 18 (octal 022): 438 &amp; ~18 = 420, octal 0644.
    /// </summary>
    internal static int FileModeFor(int? explicitPerm, int serverUmask)
        => (explicitPerm ?? (438 & ~serverUmask)) & 511;

    /// <summary>
    /// Same rule from 511 (octal 0777): with umask 18, 511 &amp; ~18 = 493, octal 0755.
    /// </summary>
    internal static int DirModeFor(int? explicitPerm, int serverUmask)
        => (explicitPerm ?? (511 & ~serverUmask)) & 511;

    /// <summary>
    /// Writes every directory entry first, then the files group by group, and returns the total
    /// source bytes. serverUmask defaults to 18 (octal 022); RunAsync passes the umask it measured
    /// on the staging folder.
    /// </summary>
    public static long BuildArchive(Plan plan, string tarGzPath, IProgress<long>? progress,
        CancellationToken ct, int serverUmask = 18)
    {
        var now = DateTimeOffset.UtcNow;
        long written = 0;
        // CreateNew fails if the file exists, so an existing file is never overwritten.
        using var file = new FileStream(tarGzPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
        // Both wrappers leave the FileStream open, so their trailers are written when they close
        // and the file can still be flushed afterwards.
        using (var gz = new GZipStream(file, CompressionLevel.Optimal, true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Gnu, true))
        {
            var prefix = plan.RemoteDir == "/" ? "/" : plan.RemoteDir + "/";
            // Sorted ordinally, so a parent such as "a" comes before "a/b" and exists before its
            // children are extracted.
            var dirs = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var group in plan.Groups)
            {
                var mode = DirModeFor(group.DirPerm, serverUmask);
                if (group.IsDir)
                {
                    // Single-file groups get no directory entry of their own.
                    dirs[group.TopName] = mode;
                }
                foreach (var item in group.Files)
                {
                    var rel = RemotePath.Normalize(item.RemotePath).Substring(prefix.Length);
                    for (var slash = rel.IndexOf('/'); slash >= 0; slash = rel.IndexOf('/', slash + 1))
                    {
                        dirs[rel.Substring(0, slash)] = mode;
                    }
                }
            }
            // Directory entries get the current time, whatever the timestamp policy.
            foreach (var (name, mode) in dirs)
            {
                ct.ThrowIfCancellationRequested();
                tar.WriteEntry(new GnuTarEntry(TarEntryType.Directory, name + "/")
                {
                    Mode = (UnixFileMode)mode,
                    ModificationTime = now,
                });
            }

            foreach (var group in plan.Groups)
            {
                // Checked before and after resolving the final path; either a link or a differing
                // final path aborts the whole archive.
                if (group.IsDir && LocalPathSafety.IsLinkPath(group.LocalRoot))
                {
                    throw RootChanged(group.LocalRoot);
                }
                var actualRoot = StripLong(group.IsDir
                    ? FinalPathOfDirectory(group.LocalRoot)
                    : FinalPathOfDirectory(Path.GetDirectoryName(Path.GetFullPath(group.LocalRoot))!));
                if (group.IsDir && LocalPathSafety.IsLinkPath(group.LocalRoot))
                {
                    throw RootChanged(group.LocalRoot);
                }
                // When no final path was recorded at plan time, the current one is accepted as
                // expected.
                var expectedRoot = group.RootFinal.Length > 0 ? group.RootFinal : actualRoot;
                if (!string.Equals(actualRoot, expectedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw RootChanged(group.LocalRoot);
                }

                foreach (var item in group.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    var entryName = RemotePath.Normalize(item.RemotePath).Substring(prefix.Length);
                    var local = Path.GetFullPath(item.LocalPath);
                    // Path of the file relative to the root for folder groups, or just the file
                    // name for single-file groups, whose expected root is the parent folder.
                    var relLocal = group.IsDir
                        ? Path.GetRelativePath(Path.GetFullPath(group.LocalRoot), local)
                        : Path.GetFileName(local);
                    if (LocalPathSafety.IsLinkPath(local))
                    {
                        throw new SourceChangedException(string.Format(
                            L10n.T("Yerel dosya bağlantıya dönüştü, işlem durduruldu: {0}"), local));
                    }
                    // The file is opened first and then the open handle's final path is checked,
                    // so the data read is from the very file that was verified.
                    using var src = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                        FileOptions.SequentialScan);
                    // Example: expected root "C:\Docs" and relative "sub\a.txt" give
                    // "C:\Docs\sub\a.txt".
                    var expectedPath = expectedRoot.TrimEnd('\\') + "\\" + relLocal;
                    if (!string.Equals(StripLong(FinalPath(src.SafeFileHandle)), StripLong(expectedPath),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SourceChangedException(string.Format(
                            L10n.T("Yerel dosyanın gerçek yolu beklenenden farklı (bağlantı/junction?), işlem durduruldu: {0}"), local));
                    }
                    // The size comes from the open stream, not from TransferItem.Size.
                    var size = src.Length;
                    if (written + size > MaxBytes)
                    {
                        throw new IOException(string.Format(L10n.T("Toplam boyut {0} sınırını aştı."), Format.Size(MaxBytes)));
                    }
                    // Captured per file, so the progress reported during reading stays cumulative
                    // across files.
                    var start = written;
                    using var watch = new WatchStream(src, ct, n => progress?.Report(start + n));
                    tar.WriteEntry(new GnuTarEntry(TarEntryType.RegularFile, entryName)
                    {
                        Mode = (UnixFileMode)FileModeFor(plan.FilePerms.GetValueOrDefault(item), serverUmask),
                        ModificationTime = plan.KeepTimes
                            ? new DateTimeOffset(File.GetLastWriteTimeUtc(local))
                            : now,
                        DataStream = watch,
                    });
                    written += size;
                    progress?.Report(written);
                }
            }
        }
        // Forces the finished archive to disk after the tar and gzip trailers have been written.
        file.Flush(true);
        return written;
    }

    private static SourceChangedException RootChanged(string root)
        => new(string.Format(L10n.T("Seçilen klasör bağlantıya (symlink/junction) dönüştü, işlem durduruldu: {0}"), root));

    /// <summary>
    /// Removes the long-path prefix: "\\?\UNC\srv\share\x" becomes "\\srv\share\x", and "\\?\C:\x"
    /// becomes "C:\x".
    /// </summary>
    private static string StripLong(string p)
    {
        if (p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
        {
            return @"\\" + p.Substring(8);
        }
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return p.Substring(4);
        }
        return p;
    }

    /// <summary>
    /// Starts with a 1024-character buffer. When that is too small, the API returns the needed
    /// size, and the call is retried once with size + 1. A zero return raises the Win32 error, and
    /// a second shortfall raises IOException.
    /// </summary>
    internal static string FinalPath(SafeFileHandle handle)
    {
        var buf = new char[1024];
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var len = GetFinalPathNameByHandleW(handle, buf, (uint)buf.Length, 0);
            if (len == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            if (len < buf.Length)
            {
                return new string(buf, 0, (int)len);
            }
            buf = new char[(int)len + 1];
        }
        throw new IOException("GetFinalPathNameByHandle");
    }

    /// <summary>
    /// Opens with attribute-read access only and every share mode, so it works on folders other
    /// programs hold open.
    /// </summary>
    internal static string FinalPathOfDirectory(string dir)
    {
        // FILE_READ_ATTRIBUTES, tüm paylaşımlar, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS
        using var handle = CreateFileW(Path.GetFullPath(dir), 0x80, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return FinalPath(handle);
    }

    /// <summary>
    /// Items the ordinary queue should still upload. A cancelled run returns none. Otherwise the
    /// result holds the planned and late fallbacks plus every grouped item when nothing was
    /// written, or else only the groups that were not moved.
    /// </summary>
    public static List<TransferItem> ToQueue(Plan plan, RunResult r)
    {
        var list = new List<TransferItem>();
        if (r.Cancelled)
        {
            return list;
        }
        list.AddRange(plan.Fallback);
        list.AddRange(r.LateFallback);
        if (r.FallbackAll)
        {
            list.AddRange(plan.Groups.SelectMany(g => g.Files));
        }
        else if (r.NotMoved.Count > 0)
        {
            list.AddRange(plan.Groups.Where(g => r.NotMoved.Contains(g.TopName)).SelectMany(g => g.Files));
        }
        return list;
    }

    /// <summary>
    /// Items neither moved into place nor returned by ToQueue, each listed once by reference. After
    /// a cancel, this is every fallback item plus every unmoved group.
    /// </summary>
    public static List<TransferItem> Unqueued(Plan plan, RunResult r)
    {
        var queued = new HashSet<TransferItem>(ToQueue(plan, r), ReferenceEqualityComparer.Instance);
        var moved = new HashSet<string>(r.Moved, StringComparer.Ordinal);
        return plan.Fallback.Concat(r.LateFallback)
            .Concat(plan.Groups.Where(g => !moved.Contains(g.TopName)).SelectMany(g => g.Files))
            .Where(i => !queued.Contains(i))
            .Distinct<object>(ReferenceEqualityComparer.Instance)
            .Cast<TransferItem>()
            .ToList();
    }

    /// <summary>
    /// Example: "/srv/www" gives "/", "/srv", "/srv/www", so each ancestor can be checked in order
    /// from the root.
    /// </summary>
    internal static List<string> Prefixes(string dir)
    {
        var list = new List<string> { "/" };
        var path = "";
        foreach (var part in RemotePath.Normalize(dir).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = path + "/" + part;
            list.Add(path);
        }
        return list;
    }

    /// <summary>
    /// Rebuilds the nine permission bits from the SFTP flags, for example owner read, write and
    /// execute only gives 448 (octal 0700).
    /// </summary>
    private static int ModeOf(SftpFileAttributes a)
        => (a.OwnerCanRead ? 256 : 0) | (a.OwnerCanWrite ? 128 : 0) | (a.OwnerCanExecute ? 64 : 0)
           | (a.GroupCanRead ? 32 : 0) | (a.GroupCanWrite ? 16 : 0) | (a.GroupCanExecute ? 8 : 0)
           | (a.OthersCanRead ? 4 : 0) | (a.OthersCanWrite ? 2 : 0) | (a.OthersCanExecute ? 1 : 0);

    private static bool NotOthersWritable(SftpFileAttributes a)
        => !a.GroupCanWrite && !a.OthersCanWrite;

    /// <summary>
    /// Takes the last non-empty line, with CRs removed and trimmed, and accepts only a plain
    /// unsigned number. "1000\n" gives 1000; "uid=1000" gives null.
    /// </summary>
    internal static int? ParseUid(string stdout)
    {
        var last = stdout.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
        if (!int.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var uid) || uid < 0)
        {
            return null;
        }
        return uid;
    }

    /// <summary>
    /// Runs a plan in stages: probe, target checks, private staging folder, local archive, upload,
    /// extract, move. Every failure returns a RunResult instead of throwing. The flags below record
    /// what exists on the server so the finally block removes only that.
    /// </summary>
    public static async Task<RunResult> RunAsync(Plan plan, string? password,
        Action<Phase, double>? progress, Action<LogLevel, string>? log,
        CancellationToken ct)
    {
        var res = new RunResult();
        if (!plan.CanRun)
        {
            res.Error = plan.Refusal ?? L10n.T("sıkıştırılacak öğe yok");
            return res;
        }
        var site = plan.Site;
        string? localTar = null;
        SshClient? ssh = null;
        IRemoteClient? client = null;
        SftpRemoteClient? sftp = null;
        var stageMade = false;
        var stageChecked = false;
        var extractMade = false;
        var archiveSent = false;
        // Write-lock keys acquired in the move loop, held until the finally block releases them.
        var locks = new List<string>();

        try
        {
            try
            {
                progress?.Invoke(Phase.Probe, 0);
                // The factory call may block, so it runs on the thread pool.
                ssh = await Task.Run(() => RemoteArchive.SshFactory(site, password), ct).ConfigureAwait(false);
                ssh.KeepAliveInterval = TimeSpan.FromSeconds(30);
                await ssh.ConnectAsync(ct).ConfigureAwait(false);
                // A Windows SSH server is treated as having no POSIX shell, without running the
                // probe.
                if (ssh.ConnectionInfo.ServerVersion?.Contains("Windows", StringComparison.OrdinalIgnoreCase) == true)
                {
                    res.NoShell = true;
                    res.Error = L10n.T("Windows SSH sunucusunda sunucu komutu kapalı (POSIX kabuk gerekir)");
                    return res;
                }

                log?.Invoke(LogLevel.Command, "SSH: " + ProbeCommand);
                ExecResult probe;
                try
                {
                    probe = await ExecAsync(ssh, ProbeCommand, TimeSpan.FromSeconds(60), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    res.NoShell = true;
                    res.Error = L10n.T("sunucu komut kanalı açılamadı (kabuk erişimi yok)")
                        + ": " + Short(ex.Message);
                    return res;
                }
                if (probe.Overflow)
                {
                    res.NoShell = true;
                    res.Error = OverflowMessage();
                    return res;
                }
                if (probe.Exit != 0)
                {
                    res.NoShell = true;
                    res.Error = string.Format(
                        L10n.T("sunucuda tar/gzip bulunamadı ya da kabuk erişimi yok (çıkış {0}{1})"),
                        probe.Exit,
                        string.IsNullOrWhiteSpace(probe.Err) ? "" : ": " + Short(probe.Err));
                    return res;
                }
                // The user id is required for every ownership check that follows.
                if (ParseUid(probe.Out) is not int uid)
                {
                    res.NoShell = true;
                    res.Error = L10n.T("sunucuda kullanıcı kimliği (id -u) okunamadı; sıkıştırıp yükleme yapılmaz");
                    return res;
                }

                progress?.Invoke(Phase.Check, 0);
                client = ClientFactory(site, password);
                client.Log += (l, m) => log?.Invoke(l, m);
                await client.ConnectAsync(ct).ConfigureAwait(false);
                // Unwraps any client chain to reach the SFTP-specific no-follow and exclusive
                // operations.
                sftp = RemoteRead.Unwrap(client) as SftpRemoteClient
                       ?? throw new NotSupportedException(L10n.T("yalnız SFTP destekleniyor"));

                // The target, links followed, must be a folder that neither the group nor others
                // can write to.
                var dirAttrs = await Task.Run(() => sftp.StatFollow(plan.RemoteDir), ct).ConfigureAwait(false);
                if (!dirAttrs.IsDirectory)
                {
                    res.Error = L10n.T("hedef bir klasör değil");
                    return res;
                }
                if (!NotOthersWritable(dirAttrs))
                {
                    res.Error = L10n.T("hedef klasör grup ya da herkese yazılabilir; sıkıştırıp yükleme yapılmaz");
                    return res;
                }
                // A resolved path that differs from the normalized target means a link somewhere
                // on the path.
                var realName = await Task.Run(() => sftp.StrictRealPath(plan.RemoteDir), ct).ConfigureAwait(false);
                if (!string.Equals(RemotePath.Normalize(realName), plan.RemoteDir, StringComparison.Ordinal))
                {
                    res.Error = L10n.T("hedef yolunda bağlantı (symlink) var; sahiplik zinciri doğrulanamadığı için sıkıştırıp yükleme yapılmaz");
                    return res;
                }
                // Each ancestor, checked without following links, must be a real folder, not
                // writable by group or others, and owned by the probed user or by root (uid 0).
                foreach (var pref in Prefixes(plan.RemoteDir))
                {
                    var attrs = await Task.Run(() => sftp.StrictLStat(pref), ct).ConfigureAwait(false);
                    if (attrs.IsSymbolicLink || !attrs.IsDirectory || !NotOthersWritable(attrs))
                    {
                        res.Error = string.Format(L10n.T("hedef ya da üst klasörü başka hesaplarca değiştirilebilir ({0}); sıkıştırıp yükleme yapılmaz"), pref);
                        return res;
                    }
                    if (attrs.UserId != uid && attrs.UserId != 0)
                    {
                        res.Error = string.Format(L10n.T("hedef ya da üst klasörü başka bir hesaba ait ({0}); sıkıştırıp yükleme yapılmaz"), pref);
                        return res;
                    }
                }

                // A fresh listing catches a colliding staging name and groups whose name appeared
                // since planning. Such groups move to LateFallback and are removed from the plan.
                var remoteNames = await client.ListAsync(plan.RemoteDir, ct).ConfigureAwait(false);
                var exist = new HashSet<string>(
                    remoteNames.Select(e => RemoteExistence.FoldName(e.Name)), StringComparer.Ordinal);
                if (exist.Contains(RemoteExistence.FoldName(RemotePath.Name(plan.StageDir))))
                {
                    res.Error = L10n.T("hazırlık klasörü adı zaten var");
                    return res;
                }
                foreach (var group in plan.Groups.ToList())
                {
                    if (exist.Contains(RemoteExistence.FoldName(group.TopName)))
                    {
                        log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0}: önizlemeden sonra hedefte belirdi; normal yüklemeye bırakıldı."), group.TopName));
                        res.LateFallback.AddRange(group.Files);
                        plan.Groups.Remove(group);
                    }
                }
                if (plan.FileCount < MinFiles)
                {
                    foreach (var group in plan.Groups)
                    {
                        res.LateFallback.AddRange(group.Files);
                    }
                    plan.Groups.Clear();
                    res.Error = string.Format(L10n.T("sıkıştırılacak dosya sayısı {0}'den az"), MinFiles);
                    return res;
                }

                ct.ThrowIfCancellationRequested();
                // Exclusive create fails if the name exists; from here on something may exist on
                // the server.
                await RawWriteAsync(client, () => sftp.MkdirExclusive(plan.StageDir), ct, plan.StageDir)
                    .ConfigureAwait(false);
                stageMade = true;
                res.NothingWritten = false;
                var stAttrs = await Task.Run(() => sftp.StrictLStat(plan.StageDir), ct).ConfigureAwait(false);
                if (stAttrs.IsSymbolicLink || !stAttrs.IsDirectory || stAttrs.UserId != uid)
                {
                    throw new IOException(string.Format(L10n.T("Hazırlık klasörü beklenmedik biçimde değişti: {0}"), plan.StageDir));
                }
                // The server umask is inferred from the new folder's mode: created as 0755 (493),
                // it gives 511 & ~493 = 18.
                int umask = 511 & ~ModeOf(stAttrs);
                // Narrows the staging folder to 448 (octal 0700) without following links, then
                // checks that it really is private and empty.
                await RawWriteAsync(client, () => sftp.SetModeNoFollow(plan.StageDir, stAttrs, 448),
                    ct, plan.StageDir).ConfigureAwait(false);
                await VerifyPrivateDirAsync(sftp, client, plan.StageDir, uid, ct).ConfigureAwait(false);
                // Only a verified staging folder is later cleaned automatically.
                stageChecked = true;

                progress?.Invoke(Phase.Archive, 0);
                var tempDir = AppPaths.TempRoot;
                Directory.CreateDirectory(tempDir);
                localTar = Path.Combine(tempDir,
                    LocalArchivePrefix + Guid.NewGuid().ToString("N") + ".tar.gz");
                var need = plan.TotalBytes;
                // Requires the total source size plus 256 MiB free on the temp drive; if the drive
                // cannot be queried, the check is skipped.
                try
                {
                    var tempDrv = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(tempDir))!);
                    if (tempDrv.AvailableFreeSpace < need + 256L * 1024 * 1024)
                    {
                        res.Error = string.Format(L10n.T("yerel geçici klasörde yeterli boş alan yok ({0} gerekli)"), Format.Size(need + 256L * 1024 * 1024));
                        return res;
                    }
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
                // At least 1, so the percentage never divides by zero for an empty plan.
                var totalIn = Math.Max(1L, plan.TotalBytes);
                await Task.Run(() => BuildArchive(plan, localTar!,
                        new SyncProgress(b => progress?.Invoke(Phase.Archive, Math.Min(100d, b * 100d / totalIn))),
                        ct, umask), ct)
                    .ConfigureAwait(false);
                res.ArchiveBytes = new FileInfo(localTar).Length;
                log?.Invoke(LogLevel.Info, string.Format(L10n.T("Arşiv hazır: {0} dosya, {1} → {2}"),
                    plan.FileCount, Format.Size(plan.TotalBytes), Format.Size(res.ArchiveBytes)));

                progress?.Invoke(Phase.Upload, 0);
                var sent = res.ArchiveBytes;
                // Set before the upload starts, so the cleanup also removes a partial archive.
                archiveSent = true;
                await client.UploadAsync(localTar, plan.ArchivePath,
                    new SyncProgress<TransferProgress>(t => progress?.Invoke(Phase.Upload, t.Percent)),
                    ct, false).ConfigureAwait(false);
                // A server-side size different from the local archive aborts before extraction.
                var onSrv = await client.GetFileSizeAsync(plan.ArchivePath, ct).ConfigureAwait(false);
                if (onSrv != sent)
                {
                    res.Error = string.Format(L10n.T("yüklenen arşiv eksik ({0}/{1} bayt)"), onSrv, sent);
                    return res;
                }
                // The extraction folder is created only after the archive is confirmed complete.
                await RawWriteAsync(client, () => sftp.MkdirExclusive(plan.ExtractDir), ct, plan.ExtractDir)
                    .ConfigureAwait(false);
                extractMade = true;

                progress?.Invoke(Phase.Extract, 0);
                // Checked again just before running tar, this time without listing, since the
                // folder now holds the archive.
                await VerifyPrivateDirAsync(sftp, null, plan.StageDir, uid, ct).ConfigureAwait(false);
                var extractCmd = plan.ExtractCommand;
                log?.Invoke(LogLevel.Command, "SSH: " + extractCmd);
                var runRes = await ExecAsync(ssh, extractCmd, ExtractTimeout, ct).ConfigureAwait(false);
                if (runRes.Overflow)
                {
                    res.Error = OverflowMessage();
                    return res;
                }
                if (runRes.TimedOut)
                {
                    res.Error = string.Format(L10n.T("uzakta açma zaman aşımına uğradı ({0} dk)"), (int)ExtractTimeout.TotalMinutes);
                    return res;
                }
                if (runRes.Exit != 0)
                {
                    res.Error = string.Format(L10n.T("tar çıkış kodu {0}"), runRes.Exit)
                        + (string.IsNullOrWhiteSpace(runRes.Err) ? "" : ": " + Short(runRes.Err));
                    return res;
                }

                progress?.Invoke(Phase.Move, 0);
                int done = 0;
                // Per group: take the write lock for the target, confirm the target is still
                // absent, then rename without following links. A group that fails is recorded in
                // NotMoved and the loop continues with the next one.
                foreach (var g in plan.Groups)
                {
                    ct.ThrowIfCancellationRequested();
                    var target = RemotePath.Combine(plan.RemoteDir, g.TopName);
                    var tk = RemoteWriteLocks.Key(site, target);
                    if (!RemoteWriteLocks.TryAcquire(tk))
                    {
                        res.NotMoved.Add(g.TopName);
                        log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0}: hedefe başka bir aktarım yazıyor; yerine konmadı."), target));
                        continue;
                    }
                    locks.Add(tk);
                    var pres = await RemoteExistence.PresenceAsync(client, target, ct, null).ConfigureAwait(false);
                    if (pres.State != PresenceState.Absent)
                    {
                        res.NotMoved.Add(g.TopName);
                        log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0}: hedefte artık bir öğe var (ya da doğrulanamadı); üzerine yazılmadı."), target));
                        continue;
                    }
                    try
                    {
                        var from = RemotePath.Combine(plan.ExtractDir, g.TopName);
                        await RawWriteAsync(client, () => sftp.RenameNoFollow(from, target), ct,
                            from, target).ConfigureAwait(false);
                        res.Moved.Add(g.TopName);
                        res.FilesMoved += g.Files.Count;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        res.NotMoved.Add(g.TopName);
                        log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0}: yerine konamadı ({1})."), target, SessionSecretMask.MaskAll(ex.Message)));
                    }
                    // Progress counts groups handled, moved or not.
                    progress?.Invoke(Phase.Move, ++done * 100.0 / plan.Groups.Count);
                }
                res.Ok = res.NotMoved.Count == 0;
                if (!res.Ok)
                {
                    res.Error = string.Format(L10n.T("{0} öğe yerine konamadı"), res.NotMoved.Count);
                }
                return res;
            }
            catch (OperationCanceledException)
            {
                res.Cancelled = true;
                res.Error = L10n.T("iptal edildi");
                return res;
            }
            catch (SourceChangedException ex)
            {
                res.SourceChanged = true;
                res.Error = SessionSecretMask.MaskAll(ex.Message);
                return res;
            }
            catch (Exception ex)
            {
                res.Error = SessionSecretMask.MaskAll(ex.Message);
                return res;
            }
        }
        finally
        {
            foreach (var key in locks)
            {
                RemoteWriteLocks.Release(key);
            }
            progress?.Invoke(Phase.Cleanup, 0);
            // Removes only what this run created, and only if the staging folder was verified as
            // private. The order is archive, then extraction folder, then staging folder. Removing
            // a folder fails while it still has content, so a folder with unmoved groups is left
            // in place.
            if (sftp is not null && stageMade)
            {
                var cleaned = false;
                if (stageChecked)
                {
                    // A separate 60-second token is used, so cleanup still runs after the caller's
                    // token is cancelled.
                    using (var c = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    {
                        if (archiveSent)
                        {
                            try
                            {
                                await RawWriteAsync(client, () => sftp.RemoveNoFollow(plan.ArchivePath),
                                    c.Token, plan.ArchivePath).ConfigureAwait(false);
                            }
                            catch { }
                        }
                        var extractGone = !extractMade;
                        if (extractMade)
                        {
                            try
                            {
                                await RawWriteAsync(client, () => sftp.RmdirNoFollow(plan.ExtractDir),
                                    c.Token, plan.ExtractDir).ConfigureAwait(false);
                                extractGone = true;
                            }
                            catch { }
                        }
                        if (extractGone)
                        {
                            try
                            {
                                await RawWriteAsync(client, () => sftp.RmdirNoFollow(plan.StageDir),
                                    c.Token, plan.StageDir).ConfigureAwait(false);
                                cleaned = true;
                            }
                            catch { }
                        }
                    }
                }
                // A staging folder that could not be removed is reported in the result and the log
                // and left for manual inspection.
                if (!cleaned)
                {
                    res.LeftStage = plan.StageDir;
                    log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Hazırlık klasörü sunucuda kaldı (otomatik silinmez; içeriğini inceleyip elle silin): {0}"), plan.StageDir));
                }
                else if (!archiveSent && !extractMade)
                {
                    res.NothingWritten = true;
                }
            }
            if (client is not null)
            {
                var toClose = client;
                try
                {
                    // Disposal waits at most SshCloseTimeout; a hung close is abandoned and its
                    // errors are swallowed.
                    await Task.Run(async () =>
                        {
                            try
                            {
                                await toClose.DisposeAsync().ConfigureAwait(false);
                            }
                            catch { }
                        })
                        .WaitAsync(SshCloseTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }
            if (ssh is not null)
            {
                await CloseSshAsync(ssh, true).ConfigureAwait(false);
            }
            if (localTar is not null)
            {
                try { File.Delete(localTar); } catch { }
            }
            // Marks cancellation even when a stage returned a result after the token was already
            // cancelled.
            if (ct.IsCancellationRequested)
            {
                res.Cancelled = true;
                if (string.IsNullOrEmpty(res.Error))
                {
                    res.Error = L10n.T("iptal edildi");
                }
            }
        }
    }

    /// <summary>
    /// Runs a blocking SFTP write on the thread pool. It then tells the client chain's notifier
    /// about every affected path, whether the operation succeeded or threw.
    /// </summary>
    private static async Task RawWriteAsync(IRemoteClient? client, Action op, CancellationToken ct,
        params string[] paths)
    {
        try
        {
            await Task.Run(op, ct).ConfigureAwait(false);
        }
        finally
        {
            var n = client is null ? null : RemoteClientChain.Notifier(client);
            if (n is not null)
                foreach (var p in paths) n.Wrote(p);
        }
    }

    private static string OverflowMessage() => string.Format(L10n.T(
        "sunucu komut çıktısı sınırı aştı ({0}); bağlantı kesildi"), Format.Size(ExecOutputBudget));

    /// <summary>
    /// Throws unless the folder is a real directory owned by uid with mode 448 (octal 0700). With a
    /// list client, it also throws if any entry other than "." or ".." exists.
    /// </summary>
    private static async Task VerifyPrivateDirAsync(SftpRemoteClient sftp, IRemoteClient? listClient,
        string dir, int uid, CancellationToken ct)
    {
        var first = await Task.Run(() => sftp.StrictLStat(dir), ct).ConfigureAwait(false);
        if (first.IsSymbolicLink || !first.IsDirectory || first.UserId != uid)
        {
            throw new IOException(string.Format(L10n.T("Hazırlık klasörü beklenmedik biçimde değişti: {0}"), dir));
        }
        if (ModeOf(first) != 448)
        {
            throw new IOException(string.Format(L10n.T("Hazırlık klasörünün izni daraltılamadı (0700): {0}"), dir));
        }
        if (listClient is not null)
        {
            var list = await listClient.ListAsync(dir, ct).ConfigureAwait(false);
            if (list.Any(e => e.Name is not "." and not ".."))
                throw new IOException(string.Format(L10n.T("Hazırlık klasörü boş değil: {0}"), dir));
        }
    }

    /// <summary>
    /// Masks secrets, trims, and cuts to 400 characters plus an ellipsis.
    /// </summary>
    private static string Short(string s)
    {
        s = SessionSecretMask.MaskAll(s.Trim());
        return s.Length <= 400 ? s : s[..400] + "…";
    }

    private readonly record struct ExecResult(int Exit, string Err, bool TimedOut, bool Overflow = false, string Out = "");

    /// <summary>
    /// Runs one remote command and pumps both output streams concurrently: the last 256 bytes of
    /// stdout and the first 4096 bytes of stderr are kept. Exceeding ExecOutputBudget across both
    /// streams disconnects SSH and cancels the command.
    /// </summary>
    private static async Task<ExecResult> ExecAsync(SshClient ssh, string text, TimeSpan timeout, CancellationToken ct)
    {
        var cmd = ssh.CreateCommand(text);
        cmd.CommandTimeout = timeout;
        var outStream = cmd.OutputStream;
        var errStream = cmd.ExtendedOutputStream;
        var outKeep = new MemoryStream();
        var errKeep = new MemoryStream();
        long total = 0;
        int overflow = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        async Task Pump(Stream s, MemoryStream keep, int keepMax, bool tail = false)
        {
            var buf = new byte[16 * 1024];
            try
            {
                while (true)
                {
                    int n = await s.ReadAsync(buf, stop.Token).ConfigureAwait(false);
                    if (n <= 0) break;
                    lock (keep)
                    {
                        if (!tail)
                        {
                            if (keep.Length < keepMax)
                            {
                                keep.Write(buf, 0, Math.Min(n, keepMax - (int)keep.Length));
                            }
                        }
                        else
                        {
                            keep.Write(buf, 0, n);
                            // The tail buffer may grow to four times keepMax before it is cut back
                            // to its last keepMax bytes; with 256 that happens once it passes 1024
                            // bytes.
                            if (keep.Length > keepMax * 4)
                            {
                                var bytes = keep.GetBuffer().AsSpan((int)keep.Length - keepMax, keepMax).ToArray();
                                keep.SetLength(0);
                                keep.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                    // Both pumps add to the same total, so the update is atomic.
                    if (Interlocked.Add(ref total, n) > ExecOutputBudget)
                    {
                        Interlocked.Exchange(ref overflow, 1);
                        // Disconnects without awaiting or disposing, so the running command is
                        // interrupted.
                        _ = CloseSshAsync(ssh, false);
                        try { stop.Cancel(); } catch { }
                        break;
                    }
                }
            }
            catch { }
        }

        var t1 = Pump(outStream, outKeep, 256, tail: true);
        var t2 = Pump(errStream, errKeep, 4096);
        var run = Task.Run(() => cmd.ExecuteAsync(stop.Token), stop.Token);
        try
        {
            // Errors are swallowed only when the budget overflowed; any other exception propagates
            // to the caller.
            await Task.WhenAll(run, t1, t2).ConfigureAwait(false);
        }
        catch (Exception) when (Volatile.Read(ref overflow) != 0)
        {
        }
        // A missing exit status becomes -1. TimedOut needs a finite timeout, no exit status and no
        // overflow.
        return new ExecResult(
            cmd.ExitStatus ?? -1,
            Encoding.UTF8.GetString(errKeep.ToArray()),
            cmd.CommandTimeout != System.Threading.Timeout.InfiniteTimeSpan && cmd.ExitStatus is null && overflow == 0,
            overflow != 0,
            Encoding.UTF8.GetString(outKeep.ToArray()));
    }

    /// <summary>
    /// Disconnects, and optionally disposes, on the thread pool, waiting at most SshCloseTimeout
    /// and ignoring errors.
    /// </summary>
    internal static async Task CloseSshAsync(SshClient ssh, bool dispose)
    {
        var t = Task.Run(() =>
        {
            try { ssh.Disconnect(); } catch { }
            if (dispose)
            {
                try { ssh.Dispose(); } catch { }
            }
        });
        try
        {
            await t.WaitAsync(SshCloseTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
    }

    /// <summary>
    /// Matches exactly "sya-" + 32 lowercase hex digits + ".tar.gz" (43 characters), the form
    /// RunAsync creates with Guid "N" formatting.
    /// </summary>
    internal static bool IsLocalArchiveName(string name)
    {
        if (name.Length != LocalArchivePrefix.Length + 32 + ".tar.gz".Length)
        {
            return false;
        }
        if (!name.StartsWith(LocalArchivePrefix, StringComparison.Ordinal)
            || !name.EndsWith(".tar.gz", StringComparison.Ordinal))
        {
            return false;
        }
        for (var i = LocalArchivePrefix.Length; i < LocalArchivePrefix.Length + 32; i++)
        {
            if (name[i] is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Deletes top-level files in dir that pass the exact name check and are at least age old,
    /// returning VerifiedDelete's count.
    /// </summary>
    public static int PurgeStaleLocalArchives(string dir, DateTime utcNow, TimeSpan age)
        => VerifiedDelete.TopLevelFiles(dir, "sya-*.tar.gz", IsLocalArchiveName,
            i => utcNow - i.WrittenUtc >= age);

    /// <summary>
    /// Read-only wrapper that checks the token before each read and reports cumulative bytes read
    /// after every non-empty read.
    /// </summary>
    private sealed class WatchStream : Stream
    {
        private readonly Stream inner;
        private readonly CancellationToken ct;
        private readonly Action<long> onRead;
        private long _read;

        public WatchStream(Stream inner, CancellationToken ct, Action<long> onRead)
        {
            this.inner = inner;
            this.ct = ct;
            this.onRead = onRead;
        }

        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            ct.ThrowIfCancellationRequested();
            var n = inner.Read(buffer, offset, count);
            _read += n;
            if (n > 0) onRead(_read);
            return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Calls the action directly on the reporting thread; Progress&lt;T&gt; would post to a
    /// captured context instead.
    /// </summary>
    private sealed class SyncProgress : IProgress<long>
    {
        private readonly Action<long> report;
        public SyncProgress(Action<long> a) => report = a;
        public void Report(long v) => report(v);
    }

    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;
        public SyncProgress(Action<T> a) => report = a;
        public void Report(T v) => report(v);
    }
}
