using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

// Automatic upload-on-save for Watch Folder - the pure decision core. Maps
// local filesystem changes to remote relative paths and turns them into an
// upload/mkdir/delete plan. No FileSystemWatcher/Dispatcher/FTP - callers feed
// paths into Changed/Deleted/Renamed and run the plan from TakePlan.
// MirrorDeletes gates the only destructive action.
public sealed class FolderWatchCore
{
    // Windows (NTFS) is case-insensitive; Linux is case-sensitive, so one
    // casing difference becomes two different remote paths there.
    internal static readonly StringComparer PathCmp = LocalPathSafety.CaseSensitiveFs
        ? StringComparer.Ordinal
        : StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// The same case rule as PathCmp, for string.Equals and StartsWith calls.
    /// </summary>
    internal static readonly StringComparison PathCmpKind = LocalPathSafety.CaseSensitiveFs
        ? StringComparison.Ordinal
        : StringComparison.OrdinalIgnoreCase;

    private enum Kind { Changed, Deleted }

    public enum LocalPresence
    {
        Absent,
        Exists,
        EquivalentOnly,
        Unknown,
    }

    public string LocalRoot { get; }
    public string? LocalRootPin { get; }
    public WatchOptions Options { get; }
    private readonly TransferFilter _filter;

    private readonly object _lock = new();
    private readonly Dictionary<string, Kind> _pending = new(PathCmp);
    private DateTime? _firstPendingUtc;

    public FolderWatchCore(string localRoot, WatchOptions options, TransferFilter filter)
    {
        // The trailing separator is trimmed so Rel can append exactly one; "C:\w\" becomes "C:\w".
        LocalRoot = Path.GetFullPath(localRoot).TrimEnd(Path.DirectorySeparatorChar);
        LocalRootPin = ObnoTra.Services.LocalRootPin.Capture(LocalRoot, out _);
        Options = options;
        _filter = filter;
    }

    public int PendingCount { get { lock (_lock) return _pending.Count; } }
    public DateTime? FirstPendingUtc { get { lock (_lock) return _firstPendingUtc; } }

    // Full path -> relative POSIX path under the root (or under the pinned
    // root), or null when outside the root, the root itself, or (without
    // Subdirs) below a direct child.
    public string? Rel(string fullPath)
    {
        string full;
        try { full = Path.GetFullPath(fullPath); }
        catch { return null; }

        string? rel = null;
        // The separator is appended so a sibling such as "C:\w2\x" never matches root "C:\w", and
        // the root itself yields no relative path.
        if (full.StartsWith(LocalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            rel = full[(LocalRoot.Length + 1)..]
                .Replace(Path.DirectorySeparatorChar, '/');
        }
        else if (!string.IsNullOrEmpty(LocalRootPin)
                 && full.StartsWith(LocalRootPin + Path.DirectorySeparatorChar,
                     StringComparison.OrdinalIgnoreCase))
        {
            rel = full[(LocalRootPin.Length + 1)..]
                .Replace(Path.DirectorySeparatorChar, '/');
        }

        if (string.IsNullOrEmpty(rel)) return null;
        // Without Subdirs only direct children pass: "a.txt" is kept, "sub/a.txt" returns null.
        if (!Options.Subdirs && rel.Contains('/')) return null;
        return rel;
    }

    private void Add(string rel, Kind k)
    {
        lock (_lock)
        {
            // The last event for a path wins, so Changed followed by Deleted leaves only Deleted.
            _pending[rel] = k;
            // Keeps the time of the oldest unplanned event until DrainPending or TakePlan resets
            // it.
            _firstPendingUtc ??= DateTime.UtcNow;
        }
    }

    public bool HasNewerEvent(string rel)
    {
        lock (_lock)
        {
            // Matches rel itself or anything beneath it; the "/" keeps rel "a" from matching
            // "ab.txt".
            foreach (var (path, kind) in _pending)
                if (kind == Kind.Changed
                    && (string.Equals(path, rel, PathCmpKind)
                        || path.StartsWith(rel + "/", PathCmpKind)))
                    return true;
        }
        return false;
    }

    // A capture, permission or transient filesystem failure is NEVER proof of
    // absence.
    public bool? ProvenAbsent(string rel)
    {
        return LocalState(rel) switch
        {
            LocalPresence.Absent => true,
            LocalPresence.Exists or LocalPresence.EquivalentOnly => false,
            _ => null,
        };
    }

    public LocalPresence LocalState(string rel)
    {
        // Without a verified pin, the current root location cannot be trusted, so presence is
        // Unknown rather than Absent.
        if (string.IsNullOrEmpty(LocalRootPin)
            || !ObnoTra.Services.LocalRootPin.Verify(LocalRoot, LocalRootPin, out var current, out _) || current is null)
            return LocalPresence.Unknown;

        string cur = current;
        try
        {
            if (!Directory.Exists(cur)) return LocalPresence.Unknown;
        }
        catch { return LocalPresence.Unknown; }

        string[] segs = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segs.Length; i++)
        {
            List<string> children;
            try
            {
                children = Directory.EnumerateFileSystemEntries(cur)
                    .Select(p => Path.GetFileName(p) ?? "")
                    .ToList();
            }
            catch { return LocalPresence.Unknown; }

            // The match uses the filesystem's case rule, so on a case-insensitive system "Foo"
            // finds "foo".
            string? exact = children.FirstOrDefault(n =>
                string.Equals(n, segs[i], PathCmpKind));
            if (exact is null)
                return children.Any(n => MirrorPlan.Equivalent.Equals(n, segs[i]))
                    ? LocalPresence.EquivalentOnly
                    : LocalPresence.Absent;
            if (i == segs.Length - 1) return LocalPresence.Exists;

            string child = Path.Combine(cur, exact);
            FileAttributes attr;
            try
            {
                attr = File.GetAttributes(child);
                // Link checks cover only intermediate segments; the walk never descends through a
                // link.
                if (LocalPathSafety.IsLinkPath(child)) return LocalPresence.Unknown;
                // A file where a folder is needed means nothing deeper can exist.
                if (!attr.HasFlag(FileAttributes.Directory)) return LocalPresence.Absent;
            }
            catch { return LocalPresence.Unknown; }
            cur = child;
        }

        // Reached only when rel has no segments, meaning the root itself.
        return LocalPresence.Exists;
    }

    public void Changed(string fullPath) { if (Rel(fullPath) is { } r) Add(r, Kind.Changed); }
    public void Deleted(string fullPath) { if (Rel(fullPath) is { } r) Add(r, Kind.Deleted); }

    public void Renamed(string oldFullPath, string newFullPath)
    {
        Deleted(oldFullPath);
        Changed(newFullPath);
    }

    public int DrainPending()
    {
        lock (_lock)
        {
            int n = _pending.Count;
            _pending.Clear();
            _firstPendingUtc = null;
            return n;
        }
    }

    // Takes the pending set and converts it into an upload/mkdir/delete plan.
    // A Deleted path that still exists locally is handled like a change.
    public WatchPlan TakePlan()
    {
        Dictionary<string, Kind> taken;
        lock (_lock)
        {
            // The set is copied and cleared under the lock, so filesystem work runs unlocked and
            // new events start a fresh batch.
            taken = new Dictionary<string, Kind>(_pending, PathCmp);
            _pending.Clear();
            _firstPendingUtc = null;
        }

        var plan = new WatchPlan();
        if (taken.Count == 0) return plan;

        // Uses the verified current root location when the pin checks out, otherwise the
        // configured root.
        string pin = !string.IsNullOrEmpty(LocalRootPin)
                     && ObnoTra.Services.LocalRootPin.Verify(LocalRoot, LocalRootPin, out var cur, out _) && cur is not null
            ? cur
            : LocalRoot;
        HashSet<string> uploads = new(PathCmp);
        HashSet<string> dirsSeen = new(PathCmp);
        // Ordinal order makes the plan deterministic and puts a parent before its children.
        foreach (var (rel, kind) in taken.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            string local = Path.Combine(pin, rel.Replace('/', Path.DirectorySeparatorChar));

            // Control-char/trailing-dot proof fails closed even for deletes.
            if (!NamesSafe(rel))
            {
                plan.Blocked++;
                continue;
            }

            if (!SegmentsAllowed(rel))
            {
                // Even for deletes: a path under an excluded folder must stay
                // invisible to mirroring.
                plan.Skipped++;
                continue;
            }

            // A Deleted path that still exists falls through the delete branch and is planned like
            // a change.
            bool isDir = Directory.Exists(local);
            bool isFile = File.Exists(local);

            if (kind == Kind.Deleted && !isDir && !isFile)
            {
                // Path gone. An excluded folder or file name is never mirrored
                // as a delete.
                string goneName = rel[(rel.LastIndexOf('/') + 1)..];
                // The size is unknown for a gone file, so the filter gets -1 and null.
                if (_filter.SkipFolder(goneName)
                    || _filter.SkipFile(goneName, -1, null))
                {
                    plan.Skipped++;
                    continue;
                }
                if (Options.MirrorDeletes)
                    plan.Deletes.Add(rel);
                continue;
            }

            if (IsLocalLink(local))
            {
                plan.Skipped++;
                continue;
            }
            if (isFile)
            {
                // No duplicate uploads for one local file.
                if (_filter.Skip(new FileInfo(local))
                    || LocalStaging.IsTempName(Path.GetFileName(local)))
                {
                    plan.Skipped++;
                    continue;
                }
                // The set also catches a file already added by a parent folder's ScanDir.
                if (uploads.Add(local)) plan.UploadFiles.Add(local);
            }
            else if (isDir && Options.Subdirs)
            {
                // Without Subdirs a changed folder produces nothing.
                ScanDir(local, rel, plan, uploads, dirsSeen);
            }
        }

        // A folder delete already removes its whole subtree remotely. Prune any
        // queued delete whose enclosing folder is also queued, keeping only the
        // shallowest enclosing delete.
        if (plan.Deletes.Count > 1)
        {
            // Shortest first, so an enclosing folder is kept before its descendants: "a", "a/b",
            // "a/b/c" leave only "a"; "ab" survives because of the "/".
            var checkList = plan.Deletes
                .OrderBy(d => d.Length)
                .ToList();
            plan.Deletes.Clear();
            foreach (var d in checkList)
                if (!plan.Deletes.Any(p => d.StartsWith(p + "/", PathCmpKind)))
                    plan.Deletes.Add(d);
        }

        return plan;
    }

    private void ScanDir(string full, string rel, WatchPlan plan,
        HashSet<string> uploads, HashSet<string> dirs)
    {
        // Stays true once a file is queued or a subfolder is recursed into. Creating that content
        // creates this folder too, so no mkdir is needed.
        bool keepsSelf = false;
        try
        {
            foreach (var f in Directory.EnumerateFiles(full))
            {
                var fi = new FileInfo(f);
                if (!NameSafe(fi.Name))
                {
                    plan.Blocked++;
                    continue;
                }
                if (IsLocalLink(f) || _filter.Skip(fi)
                    || LocalStaging.IsTempName(fi.Name))
                {
                    plan.Skipped++;
                    continue;
                }
                keepsSelf = true;
                if (uploads.Add(f)) plan.UploadFiles.Add(f);
            }
            foreach (var d in Directory.EnumerateDirectories(full))
            {
                string n = Path.GetFileName(d);
                if (!NameSafe(n))
                {
                    plan.Blocked++;
                    continue;
                }
                if (_filter.SkipFolder(n) || IsLocalLink(d))
                {
                    plan.Skipped++;
                    continue;
                }
                keepsSelf = true;
                ScanDir(d, rel + "/" + n, plan, uploads, dirs);
            }
        }
        catch (IOException) { plan.Skipped++; plan.ScanErrors++; }
        catch (UnauthorizedAccessException) { plan.Skipped++; plan.ScanErrors++; }

        // Only a directory without emitted content needs an explicit mkdir.
        if (!keepsSelf && dirs.Add(rel)) plan.MakeDirs.Add(rel);
    }

    internal static bool NameSafe(string name)
        => !RemotePath.IsTraversalName(name)
           && !UploadPolicy.HasCommandBreak(name);

    // The full RELATIVE path (not just its basename) must be safe in every
    // segment.
    private static bool NamesSafe(string rel)
        => rel.Split('/').All(NameSafe);

    // A path under an excluded folder drops whether reached as a file or a
    // folder.
    private bool SegmentsAllowed(string rel)
    {
        var segs = rel.Split('/');
        // The last segment is left out here because it is judged later by the file or folder
        // filter.
        for (var i = 0; i < segs.Length - 1; i++)
            if (_filter.SkipFolder(segs[i])) return false;
        return true;
    }

    private static bool IsLocalLink(string path)
    {
        try { return LocalPathSafety.IsLinkPath(path); }
        catch { return false; }
    }
}
