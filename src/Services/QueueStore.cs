using System.Globalization;
using System.IO;
using System.Text.Json;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Persists the transfer queue to disk so it survives a crash or power loss.
/// Saved atomically (write to a temporary file, then move it into place) so a crash mid-write
/// can never corrupt the snapshot. On startup the snapshot is loaded and re-queued.
///
/// The snapshot deliberately keeps only the site ID and paths — NEVER a password (security).
/// The password is recovered at restore time from the site record.
/// </summary>
public static class QueueStore
{
    /// <summary>Drop a stale snapshot item after this many days.</summary>
    public const int UnrestoredKeepDays = 30;

    /// <summary>A saved preset pin is honored only when its version matches.</summary>
    public const int PinVersionCurrent = 1;

    // Test hook: redirect the snapshot out of the real user profile.
    public static string? PathOverride { get; set; }
    /// <summary>
    /// Re-evaluated on every access, so a changed PathOverride takes effect at once.
    /// </summary>
    public static string FilePath => PathOverride ?? Path.Combine(AppPaths.DataDir, "queue.json");

    /// <summary>
    /// Latched: when set, <see cref="Save"/> becomes a no-op for the rest of the run.
    /// </summary>
    public static bool PersistDisabled { get; set; }

    /// <summary>
    /// Atomically writes the queue snapshot. Call on the UI thread (it snapshots a live ObservableCollection).
    /// </summary>
    public static void Save(IEnumerable<Saved> items)
    {
        // Only Save checks the latch; Load and Delete still act on the file.
        if (PersistDisabled) return;
        // Materialize before locking so the live collection is enumerated once on the calling
        // thread, and later edits can't reach the write.
        var list = items.ToList();
        lock (FileLock)
        {
            try
            {
                // Delete takes FileLock again; C# lock is reentrant on the same thread, so this
                // does not deadlock.
                if (list.Count == 0) { Delete(); return; }   // nothing to restore → remove the snapshot

                var tmp = FilePath + ".tmp";
                // FileMode.Create truncates any .tmp left behind by an earlier failed save.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    JsonSerializer.Serialize(fs, new Root { SavedAt = DateTime.Now, Items = list }, JsonOpts);

                // Atomic replace: a crash before this line leaves the old file intact.
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch
            {
                // Snapshot is best-effort — a save failure must never disturb the app's queue.
            }
        }
    }

    /// <summary>Reads the saved queue, or null if there is none/it is unreadable.</summary>
    public static Root? Load()
    {
        lock (FileLock)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                using var fs = File.OpenRead(FilePath);
                // A JSON null literal yields a null root, which then returns null.
                var root = JsonSerializer.Deserialize<Root>(fs, JsonOpts);
                // Drop null elements at the boundary so consumers never see them.
                root?.Items?.RemoveAll(i => i is null);
                // An empty item list is treated the same as no snapshot at all.
                if (root?.Items == null || root.Items.Count == 0) return null;
                return root;
            }
            catch
            {
                // Corrupt/unreadable snapshot → move it aside so startup doesn't retry it every
                // time, and so the bytes survive for inspection.
                try
                {
                    // The stamp is formatted with the invariant culture so the file name uses the
                    // same digits whatever the user's locale.
                    var aside = FilePath + ".bozuk-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    // overwrite: true lets a second failure in the same second replace the earlier
                    // moved-aside copy.
                    File.Move(FilePath, aside, overwrite: true);
                }
                catch { /* ignore */ }
                return null;
            }
        }
    }

    public static long TotalSize(IEnumerable<Saved> items)
    {
        // Saturate at long.MaxValue rather than wrapping; negative sizes count as zero.
        long sum = 0;
        foreach (var i in items)
        {
            long add = Math.Max(0, i.Size);
            // Example: with sum = long.MaxValue - 5 and add = 10, 10 > 5, so the sum stays at
            // long.MaxValue instead of wrapping negative.
            sum = add > long.MaxValue - sum ? long.MaxValue : sum + add;
        }
        return sum;
    }

    public static void Delete()
    {
        lock (FileLock)
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { /* ignore */ }
        }
    }

    /// <summary>One saved queue entry. Plain JSON; no secrets.</summary>
    public sealed class Saved
    {
        public Guid SiteId { get; set; }
        /// <summary>Site name kept as a fallback if the site record is gone at restore time.</summary>
        public string SiteName { get; set; } = "";
        /// <summary>Direction as saved. Validated on restore against the known values.</summary>
        public TransferDirection Direction { get; set; }
        public string LocalPath { get; set; } = "";
        public string RemotePath { get; set; } = "";
        public long Size { get; set; }
        public DateTime? Modified { get; set; }
        /// <summary>The recursive-transfer local root folder (see TransferItem.LocalRoot); null for single items.</summary>
        public string? LocalRoot { get; set; }
        /// <summary>Pin for the local root; restored verbatim and covered by the seal.</summary>
        public string? LocalRootPin { get; set; }
        /// <summary>How to resolve a name clash at this destination (TransferItem.RuleOverride);
        /// null = inherit the session default.</summary>
        public OverwriteRule? RuleOverride { get; set; }
        /// <summary>Bytes already transferred at save time; 0 for staged items.</summary>
        public long Transferred { get; set; }
        /// <summary>
        /// The local target file's length at save time. Restore checks it against the file on disk
        /// before trusting the prefix (<see cref="QueueStore.ResumableLength"/>).
        /// </summary>
        public long? TargetLength { get; set; }
        /// <summary>
        /// The local target file's LastWriteTimeUtc at save time — the second key of the resume check.
        /// </summary>
        public DateTime? TargetWriteUtc { get; set; }
        /// <summary>
        /// When a restore attempt against this entry first failed, for the
        /// <see cref="UnrestoredKeepDays"/> cleanup.
        /// </summary>
        public DateTime? UnrestoredSinceUtc { get; set; }
        /// <summary>The remote root folder a recursive download's structure is rebuilt under; null for single items.</summary>
        public string? RemoteRoot { get; set; }
        /// <summary>Tamper-evidence over the route fields (<see cref="QueueSeal"/>).</summary>
        public string? Seal { get; set; }
        /// <summary>Reject links in the local path; covered by the seal.</summary>
        public bool RejectLinksInPath { get; set; }
        public bool ForceUniqueName { get; set; }
        public bool TargetFinal { get; set; }
        public bool UniqueAssigned { get; set; }
        /// <summary>
        /// Preset pinned for this item. Restore applies it only when <see cref="PinVersion"/> matches.
        /// </summary>
        public TransferPreset? PinnedPreset { get; set; }
        public int? PinVersion { get; set; }
    }

    /// <summary>Wrapper written to queue.json.</summary>
    public sealed class Root
    {
        public string Version { get; set; } = "1";
        public DateTime SavedAt { get; set; }
        public List<Saved> Items { get; set; } = new();
    }

    // -- Restore helpers ---------------------------------------------------------------------

    /// <summary>
    /// Rebuilds a live TransferItem from a snapshot entry by looking up the site and its password.
    /// Returns null if the site no longer exists or its password can't be recovered (the item is
    /// then skipped — the user can re-add it by hand).
    /// </summary>
    public static TransferItem? Rebuild(Saved s, SiteStore store, out string? why)
        => Rebuild(s, new RebuildCache(store), out why);

    /// <summary>
    /// Cached-lookup overload for rebuilding many saved items in a row: sites and decrypted
    /// passwords are looked up once per site.
    /// </summary>
    public static TransferItem? Rebuild(Saved s, RebuildCache cache, out string? why)
    {
        why = null;
        // Reject a direction this build doesn't know before anything consumes it.
        if (!KnownDirection(s.Direction) || !Enum.IsDefined(s.Direction))
        {
            // The raw integer is shown because an unknown value has no enum name.
            why = string.Format(L10n.T("{0}: kayıtta geçersiz aktarım yönü ({1}); geri yüklenmedi"),
                                s.RemotePath, (int)s.Direction);
            return null;
        }
        if (!cache.Sites.TryGetValue(s.SiteId, out var site))
        {
            why = string.Format(L10n.T("{0}: site kaydı artık yok"), s.SiteName);
            return null;
        }
        if (!cache.Passwords.TryGetValue(site.Id, out var password))
            cache.Passwords[site.Id] = password = Secrets.Unprotect(site.PasswordProtected) ?? "";
        // An SFTP site using ssh-agent can restore even when set to ask for a password.
        bool agentPlans = site.SshAgent && site.Protocol == Models.Protocol.Sftp;
        // Ask-login is rejected unless ssh-agent covers it. An empty password is rejected unless
        // the site uses key auth or anonymous login.
        if ((site.Login == Models.LoginMethod.Ask && !agentPlans) || (string.IsNullOrEmpty(password)
            && !site.UsesKeyAuth && site.Login != Models.LoginMethod.Anonymous))
        {
            why = string.Format(L10n.T("{0}: parola kayıtlı değil (bağlanırken sorulur)"), site.Name);
            return null;
        }

        // Pin restore: a current-version pin (or an explicit empty one) is applied to a copy of the
        // site; an invalid preset leaves the site as it is.
        var restoredSite = site;
        // An explicit empty pin (null preset at the current version) is still applied, which
        // clears the site's preset name. A missing or older PinVersion ignores the pin entirely.
        if (s.PinVersion == PinVersionCurrent && (s.PinnedPreset == null ||
            Models.TransferPresets.Validate(new Models.TransferPreset[] { s.PinnedPreset }).Count == 0))
        {
            // Clone first: the cached site record is shared by every item of that site in the
            // RebuildCache, so writing the pin into it would leak into them.
            restoredSite = site.Clone();
            (restoredSite.Options ??= new()).PinnedPreset
                = new PresetPin(s.PinnedPreset?.Clone());
            restoredSite.Options.TransferPreset = s.PinnedPreset?.Name ?? "";
        }
        // ResumeLength here is only the claim from the snapshot; ResumableLength is what checks it
        // against the file on disk. ResumeWriteUtc is set only with a positive claim, so the two
        // are always both set or both empty.
        var item = new TransferItem
        {
            Site = restoredSite,
            Password = password,
            Direction = s.Direction,
            LocalPath = s.LocalPath,
            RemotePath = s.RemotePath,
            Size = s.Size,
            Modified = s.Modified,
            // A download entry with no saved root gets one derived from its destination.
            LocalRoot = s.Direction == TransferDirection.Download && string.IsNullOrEmpty(s.LocalRoot)
                ? DownloadRootFor(s.LocalPath)
                : s.LocalRoot,
            LocalRootPin = s.LocalRootPin,
            // Only an explicit skip/rename decision survives a restart; anything else inherits
            // the session default.
            RuleOverride = s.RuleOverride is OverwriteRule.Skip or OverwriteRule.Rename
                ? s.RuleOverride
                : null,
            RejectLinksInPath = s.RejectLinksInPath,
            ForceUniqueName = s.ForceUniqueName,
            TargetFinal = s.TargetFinal,
            UniqueAssigned = s.UniqueAssigned,
            RemoteRoot = s.RemoteRoot,
            // Resume is only offered when the snapshot recorded both identity keys of the target.
            ResumeLength = ResumeCandidate(s),
            ResumeWriteUtc = ResumeCandidate(s) > 0 ? s.TargetWriteUtc : null,
        };
        return item;
    }

    /// <summary>
    /// Queue root for a download entry with no saved root: the destination's containing folder,
    /// or the path itself when no folder can be derived.
    /// </summary>
    internal static string DownloadRootFor(string localPath)
    {
        try
        {
            // Only rooted paths are derived, because GetFullPath would resolve a relative one
            // against the current directory. Example: C:\dl\a.bin gives C:\dl, but a drive root
            // has no parent and falls back to the path.
            if (Path.IsPathRooted(localPath))
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(localPath));
                if (!string.IsNullOrEmpty(dir))
                    return dir;
            }
        }
        catch { /* can't derive → fall back to the path itself */ }
        return localPath;
    }

    /// <summary>
    /// The prefix a restore may resume: the saved claim, honored only when the target file on disk
    /// still has the exact recorded length and timestamp; otherwise 0.
    /// </summary>
    public static long ResumableLength(Saved s)
    {
        var claimed = ResumeCandidate(s);
        if (claimed <= 0) return 0;
        // The null-forgiving access holds because ResumeCandidate returns a positive length only
        // when TargetWriteUtc is set.
        return ResumeMatches(s.LocalPath, claimed, s.TargetWriteUtc!.Value);
    }

    /// <summary>
    /// The resume length a snapshot could nominate before the target is consulted: a download
    /// entry carrying both a positive recorded length and a recorded timestamp.
    /// </summary>
    internal static long ResumeCandidate(Saved s)
    {
        // Uploads and zero-length targets never nominate a resume.
        return s.Direction == TransferDirection.Download
            && s.TargetLength is { } len && len > 0
            && s.TargetWriteUtc is not null
            ? len
            : 0;
    }

    /// <summary>
    /// Returns <paramref name="len"/> when the file exists with exactly that length and
    /// LastWriteTimeUtc; anything else (or an unreadable file) resumes from zero.
    /// </summary>
    public static long ResumeMatches(string localPath, long len, DateTime when)
    {
        if (len <= 0) return 0;
        try
        {
            var fi = new FileInfo(localPath);
            if (!fi.Exists || fi.Length != len) return 0;
            // Exact DateTime equality compares ticks only and ignores Kind, so any later write to
            // the file, even of equal length, cancels the resume.
            if (fi.LastWriteTimeUtc != when) return 0;
            return len;
        }
        catch
        {
            return 0;
        }
    }

    public static Saved Capture(TransferItem i)
    {
        var s = new Saved
        {
            SiteId = i.Site.Id,
            SiteName = i.Site.Name,
            Direction = i.Direction,
            LocalPath = i.LocalPath,
            RemotePath = i.RemotePath,
            Size = i.Size,
            Modified = i.Modified,
            LocalRoot = i.LocalRoot,
            LocalRootPin = i.LocalRootPin,
            RuleOverride = i.RuleOverride,
            RejectLinksInPath = i.RejectLinksInPath,
            ForceUniqueName = i.ForceUniqueName,
            TargetFinal = i.TargetFinal,
            UniqueAssigned = i.UniqueAssigned,
            RemoteRoot = i.RemoteRoot,
            // Staged runs keep 0.
            Transferred = i.StagingPath is null ? i.Transferred : 0,
        };
        // A session-applied pin survives a crash/relaunch.
        var pinOpt = i.Site.Options?.PinnedPreset;
        // A pin whose Preset is null is saved as an explicit empty pin at the current version.
        if (pinOpt is not null)
        {
            s.PinVersion = PinVersionCurrent;
            s.PinnedPreset = pinOpt.Preset?.Clone();
        }
        // A partly written, unstaged download target: record its identity for a later resume.
        if (i.Direction == TransferDirection.Download && i.Transferred > 0 && i.StagingPath is null)
            ReadTarget(s);

        // Seal uploads and pinned items.
        if (i.Direction == TransferDirection.Upload || !string.IsNullOrEmpty(s.LocalRootPin))
            s.Seal = UploadSeal(s);
        return s;
    }

    /// <summary>
    /// FilePath is a seal input, so Compute and Check must see the same path, PathOverride
    /// included.
    /// </summary>
    public static string? UploadSeal(Saved s)
        => QueueSeal.Compute(FilePath, s.SiteId, (int)s.Direction, s.LocalPath, s.LocalRoot,
                             s.RejectLinksInPath, s.RemotePath, s.RemoteRoot,
                             s.LocalRootPin);

    public static bool UploadSealValid(Saved s)
        => UploadSealCheck(s) == SealCheck.Valid;

    public static SealCheck UploadSealCheck(Saved s)
        => QueueSeal.Check(s.Seal, FilePath, s.SiteId, (int)s.Direction, s.LocalPath, s.LocalRoot,
                           s.RejectLinksInPath, s.RemotePath, s.RemoteRoot, s.LocalRootPin);

    /// <summary>Direction values this build understands.</summary>
    public static bool KnownDirection(TransferDirection d)
        => d is TransferDirection.Upload or TransferDirection.Download;

    /// <summary>
    /// Records the target's current size + LastWriteTimeUtc. Unsafe, missing or unreadable → nothing recorded.
    /// </summary>
    internal static void ReadTarget(Saved s)
    {
        // An unsafe target records no identity, so the restore offers no resume for it.
        if (LocalTargetUnsafe(s.LocalPath, s.LocalRoot, s.LocalRootPin) != null)
            return;
        try
        {
            var lfi = new FileInfo(s.LocalPath);
            // A missing file leaves both keys null, which makes ResumeCandidate return 0.
            if (lfi.Exists) { s.TargetLength = lfi.Length; s.TargetWriteUtc = lfi.LastWriteTimeUtc; }
        }
        catch { /* missing/unreadable → empty snapshot */ }
    }

    /// <summary>
    /// Checks the local target path for links. Returns null when it is safe, otherwise the reason.
    /// With a pinned root the pin validation decides; with a plain root the root chain is checked;
    /// with no root only the target's own path is checked.
    /// </summary>
    public static string? LocalTargetUnsafe(string localPath, string? localRoot,
                                            string? localRootPin = null)
    {
        if (!string.IsNullOrEmpty(localRoot))
        {
            if (!string.IsNullOrEmpty(localRootPin))
            {
                var validated = LocalRootPin.ValidateUnderPin(localRoot, localRootPin, localPath, true,
                                                              out var why);
                // A null result from ValidateUnderPin means rejection; why then carries the
                // reason.
                return validated != null ? null : why;
            }
            // Here a null result from Validate means rejection, with the reason in rejection.
            if (LocalPathSafety.Validate(localRoot, localPath, out var rejection) == null)
                return rejection;
            // ValidateRootChain signals success with a non-null result; otherwise resolvedChain
            // carries the reason, and a null reason counts as safe.
            if (LocalPathSafety.ValidateRootChain(localRoot, out var resolvedChain) != null)
                return null;
            return resolvedChain;
        }
        // No root recorded → only the target's own path can be checked.
        var own = LocalPathSafety.LinkInPath(localPath);
        return own == null ? null : L10n.T("hedef yolunda bağlantı (junction) var: ") + own;
    }

    public sealed class RebuildCache
    {
        internal readonly Dictionary<Guid, Models.Site> Sites;
        /// <summary>
        /// Filled lazily by Rebuild on the first item of each site.
        /// </summary>
        internal readonly Dictionary<Guid, string> Passwords = new();
        public RebuildCache(SiteStore store)
        {
            Sites = new();
            // TryAdd keeps the first site for a duplicated ID instead of throwing.
            foreach (var site in store.Root.AllSites()) Sites.TryAdd(site.Id, site);
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };
    /// <summary>
    /// A single process-wide lock serializes Save, Load and Delete on the snapshot and its temp
    /// file.
    /// </summary>
    private static readonly object FileLock = new();
}
