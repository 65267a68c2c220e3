/*
 * Compares a local project folder with a remote target and builds a PublishPlan of adds, changes
 * and deletes without writing to the site. BuildAsync first pins the local root and refuses a
 * deleting publish to "/", then ScanLocal walks the disk and WalkRemoteAsync walks the server,
 * each filling its own file table and set of skipped paths. Both walks also write into the same
 * plan through Blocked and Notes. The merge step then checks each local file against the remote
 * tables, and deletes are planned last, only from complete scans.
 */
using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Publish;

/// <summary>
/// Yayın planı: yerel proje klasörünü uzak hedefle karşılaştırır, sitede hiçbir şey değiştirmez.
/// Files the publish cannot handle safely (links, unsafe names, paths under a skipped remote
/// folder) are counted as blocked with a note instead of being guessed at.
/// </summary>
public static class PublishPlanner
{
    /// <summary>
    /// Returns a plan with RootBlocked set when the whole publish must stop. It throws IOException
    /// when the local root cannot be read or the remote presence cannot be decided, and
    /// cancellation propagates.
    /// </summary>
    public static async Task<PublishPlan> BuildAsync(IRemoteClient client, string localRoot, string remoteRoot,
        GalnozoIgnore ignore, PublishOptions opt, CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        var remote = PublishPaths.Norm(remoteRoot);
        var pin = LocalRootPin.Capture(localRoot, out var pinWhy);
        var plan = new PublishPlan { LocalRoot = localRoot, LocalRootPin = pin, RemoteRoot = remote };
        if (pin == null) return Block(plan, pinWhy);
        // A mirror at the server root would remove every folder the project does not hold
        // (other sites, logs, mail); only a publish that removes nothing may target "/".
        if (remote == "/" && opt.DeleteExtraneous)
            return Block(plan, L10n.T("Hedef sunucunun kökü: kökte projede olmayan dosyaları kaldırmak başka siteleri ve sistem klasörlerini silebilir; yayın yapılmadı."));

        // The disk walk is synchronous, so it runs on the thread pool. It finishes before the
        // remote walk begins, so the plan is never written from two places at once.
        var local = await Task.Run(() => ScanLocal(localRoot, ignore, opt, plan, ct), ct).ConfigureAwait(false);
        plan.SourceEmpty = local.Files.Count == 0;

        // Remote side: the target must be a real folder, or missing (first publish).
        var remoteFiles = new Dictionary<string, RemoteEntry>(StringComparer.Ordinal);
        var remoteDirs = new HashSet<string>(StringComparer.Ordinal);
        var skipped = new MirrorPlan.SkippedPaths();
        var remoteComplete = true;
        // Empty entries are dropped because Norm turns "" into "/", which would exclude the whole
        // target.
        var excluded = opt.ExcludedRemotePaths.Where(p => !string.IsNullOrEmpty(p)).Select(p => PublishPaths.Norm(p)).ToList();
        var presence = await RemoteExistence.PresenceAsync(client, remote, ct).ConfigureAwait(false);
        // On a first publish the remote tables stay empty, so every local file becomes an Add and
        // the delete step is skipped.
        if (presence.State == PresenceState.Absent) plan.RemoteMissing = true;
        else if (presence.State != PresenceState.Exists || presence.Entry == null)
            throw new IOException(string.Format(L10n.T("Uzak yol doğrulanamadı: {0} — {1}; güvenlik için işlem yapılmadı."), remote, presence.Why));
        else if (!presence.Entry.IsDirectory || presence.Entry.IsLink)
            return Block(plan, string.Format(L10n.T("Yayın hedefi bir klasör değil ya da bağlantı (symlink): {0}; yayın yapılmadı."), remote));
        else
        {
            var guard = new WalkGuard(client, (p, t) => RemoteClientChain.ListAllAsync(client, p, t));
            var rootCheck = await guard.CheckRootAsync(remote, ct).ConfigureAwait(false);
            if (!rootCheck.Safe)
                return Block(plan, string.Format(L10n.T("Yayın hedefi bir bağlantı (symlink/junction) ya da gerçek klasör olduğu doğrulanamadı: {0} ({1}); yayın yapılmadı."), remote, rootCheck.Reason));
            // False here means some subfolder could not be listed, which later stops all deletes.
            remoteComplete = await WalkRemoteAsync(client, guard, remote, "", excluded, remoteFiles, remoteDirs, skipped, plan, ct).ConfigureAwait(false);
        }

        // Adds and changes.
        foreach (var (rel, lf) in local.Files.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // The checks run in this order and the first match blocks the file. For example, a
            // file under an excluded folder is reported as excluded even if its name also clashes.
            if (excluded.Any(x => RemoteDirCache.IsSelfOrUnder(RemotePath.Combine(remote, rel), x))) { Blocked(plan, rel, L10n.T("yayının dokunmadığı bir uzak klasörün (çöp kutusu) altında")); continue; }
            if (skipped.Covers(rel)) { Blocked(plan, rel, L10n.T("uzakta atlanan (bağlantı, dışlanan ya da listelenemeyen) bir klasörün altında")); continue; }
            // Example: a local file "img/logo" with a remote folder "img/logo" cannot be uploaded
            // over that folder.
            if (remoteDirs.Contains(rel)) { Blocked(plan, rel, L10n.T("sitede aynı adla bir klasör var")); continue; }
            // Example: for local "css/site.css", a remote file named "css" blocks it.
            if (AncestorIsRemoteFile(rel, remoteFiles)) { Blocked(plan, rel, L10n.T("sitede üst klasörün adıyla bir dosya var")); continue; }
            // A file missing remotely is added with its local size and needs no comparison.
            if (!remoteFiles.TryGetValue(rel, out var rf)) { plan.Items.Add(new PublishItem(rel, PublishAction.Add, lf.Size)); continue; }
            bool same;
            if (opt.Compare == CompareMode.Hash)
            {
                var full = Path.Combine(localRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                // An undecided hash counts as different, so the file is published again.
                (same, _) = await SyncCompare.SameContentAsync(client, RemotePath.Combine(remote, rel), rf.Size, full, ct, log).ConfigureAwait(false);
            }
            else same = SyncCompare.LooksSame(opt.Compare, lf.Size, lf.Time, rf.Size, rf.Modified);
            // Matching files only raise the Unchanged count and produce no item.
            if (same) plan.Unchanged++;
            else plan.Items.Add(new PublishItem(rel, PublishAction.Change, lf.Size));
        }

        // Deletes: only on request, only from complete scans, never when the project is empty.
        if (opt.DeleteExtraneous && !plan.RemoteMissing)
        {
            // Either scan being incomplete means a missing remote file could just be unread, so
            // nothing is removed.
            if (!local.Complete || !remoteComplete)
                plan.Notes.Add(L10n.T("Tarama eksik (bir klasör okunamadı); yanlışlıkla silinmesin diye hiçbir dosya kaldırılmayacak."));
            else if (!plan.SourceEmpty)
            {
                // Only the first result, the remote keys with no local counterpart, is used here.
                var (dels, _) = MirrorPlan.Deletes(local.Files.Keys, remoteFiles.Keys);
                var kept = 0;
                foreach (var rel in dels.OrderBy(x => x, StringComparer.Ordinal))
                {
                    // Files the project leaves out on purpose (.env, uploads) stay on the site.
                    if (local.Skipped.Covers(rel) || IgnoredAnywhere(ignore, rel)) continue;
                    // Files the upload policy refuses to delete are counted and reported once in a
                    // single warning after the loop.
                    if (!UploadDeletePolicy.Allows(client, rel, opt.LocalIncludesHidden)) { kept++; continue; }
                    // A delete carries the remote size, since there is no local file.
                    plan.Items.Add(new PublishItem(rel, PublishAction.Delete, remoteFiles[rel].Size));
                }
                if (kept > 0) log?.Invoke(LogLevel.Warn, UploadDeletePolicy.KeptMessage(kept));
            }
        }
        return plan;
    }

    /// <summary>
    /// Marks the whole plan as blocked, storing the reason both as RootNote and in Notes. Callers
    /// return the plan right away, so no items follow.
    /// </summary>
    private static PublishPlan Block(PublishPlan plan, string note)
    {
        plan.RootBlocked = true;
        plan.RootNote = note;
        plan.Notes.Add(note);
        return plan;
    }

    /// <summary>
    /// Counts one blocked path and adds its note. The path goes through Display.MarkBidi before it
    /// is shown.
    /// </summary>
    private static void Blocked(PublishPlan plan, string rel, string why)
    {
        plan.Blocked++;
        plan.Notes.Add(Display.MarkBidi(rel) + ": " + why);
    }

    private static bool AncestorIsRemoteFile(string rel, Dictionary<string, RemoteEntry> files)
    {
        // Walks each '/' position: "a/b/c" tests "a", then "a/b", but never the full path itself.
        for (var i = rel.IndexOf('/'); i > 0; i = rel.IndexOf('/', i + 1))
            if (files.ContainsKey(rel[..i])) return true;
        return false;
    }

    /// <summary>A file under an ignored folder is ignored too (the local scan never entered it).</summary>
    private static bool IgnoredAnywhere(GalnozoIgnore ignore, string rel)
    {
        if (ignore.IsIgnored(rel, false)) return true;
        // Each parent prefix is tested as a folder. "logs/x/y.txt" is ignored if "logs" or
        // "logs/x" is.
        for (var i = rel.IndexOf('/'); i > 0; i = rel.IndexOf('/', i + 1))
            if (ignore.IsIgnored(rel[..i], true)) return true;
        return false;
    }

    /// <summary>
    /// Local files keyed by '/'-separated relative path, each with its size and last write time.
    /// Complete turns false once any branch could not be read.
    /// </summary>
    private sealed class LocalTree
    {
        public Dictionary<string, (long Size, DateTime Time)> Files { get; } = new(StringComparer.Ordinal);
        public MirrorPlan.SkippedPaths Skipped { get; } = new();
        public bool Complete { get; set; } = true;
    }

    /// <summary>
    /// Walks depth-first from the root with depth 0 and fills both Files and Skipped. Each skipped
    /// path also covers everything beneath it.
    /// </summary>
    private static LocalTree ScanLocal(string root, GalnozoIgnore ignore, PublishOptions opt, PublishPlan plan, CancellationToken ct)
    {
        var t = new LocalTree();
        void Walk(string dir, string rel, int depth)
        {
            ct.ThrowIfCancellationRequested();
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch (Exception ex)
            {
                // An unreadable root is an error; an unreadable branch is skipped and stops deletes.
                if (rel.Length == 0) throw new IOException(string.Format(L10n.T("Yerel klasör okunamadı: {0} ({1})"), dir, ex.Message));
                // Recording the branch as skipped keeps its remote contents from being planned for
                // deletion.
                t.Complete = false; t.Skipped.Add(rel);
                Blocked(plan, rel, ex.Message);
                return;
            }
            // Entries are visited in ordinal name order, so blocked notes appear in a stable
            // order.
            foreach (var e in entries.OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var isDir = e is DirectoryInfo;
                var relp = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                // Ignored and hidden entries count as Ignored, not Blocked, but are still marked
                // skipped so deletes leave their remote copies alone.
                if (ignore.IsIgnored(relp, isDir) || (!opt.LocalIncludesHidden && e.Name.StartsWith('.')))
                { t.Skipped.Add(relp); plan.Ignored++; continue; }
                // The publish folder inside the site is never a project file.
                if (rel.Length == 0 && e.Name == PublishPaths.FolderName)
                { t.Skipped.Add(relp); Blocked(plan, relp, L10n.T("yayın klasörünün adı, yayınlanmadı")); continue; }
                if (LocalPathSafety.IsLink(e))
                { t.Skipped.Add(relp); Blocked(plan, relp, L10n.T("yerel bağlantı (symlink/junction), yayınlanmadı")); continue; }
                if (RemotePath.IsUnsafeName(e.Name) || UploadPolicy.HasCommandBreak(e.Name))
                { t.Skipped.Add(relp); Blocked(plan, relp, L10n.T("adı uzak yol olarak güvenli değil, yayınlanmadı")); continue; }
                if (isDir)
                {
                    // A folder at depth MaxDepth or deeper is not entered, and it is blocked
                    // rather than published in part.
                    if (depth >= RemotePath.MaxDepth) { t.Skipped.Add(relp); Blocked(plan, relp, L10n.T("çok derin klasör, yayınlanmadı")); continue; }
                    Walk(e.FullName, relp, depth + 1);
                }
                else
                {
                    var fi = (FileInfo)e;
                    // This local write time is what the non-hash compare modes use against the
                    // remote Modified time.
                    t.Files[relp] = (fi.Length, fi.LastWriteTime);
                }
            }
        }
        Walk(root, "", 0);
        return t;
    }

    /// <summary>
    /// Lists the target tree. Links, unsafe names, excluded folders, the publish folder and
    /// unlistable folders are recorded as skipped: nothing under them is written or deleted.
    /// Returns false when a folder could not be listed.
    /// </summary>
    private static async Task<bool> WalkRemoteAsync(IRemoteClient c, WalkGuard guard, string dir, string rel,
        List<string> excluded, Dictionary<string, RemoteEntry> files, HashSet<string> dirs,
        MirrorPlan.SkippedPaths skipped, PublishPlan plan, CancellationToken ct)
    {
        // Recursive listing. Files and folders go into the shared tables keyed by relative path,
        // and any path not entered goes into skipped.
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<RemoteEntry> list;
        try { list = await c.ListAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A root that cannot be listed aborts the plan. A branch that cannot be listed is
            // skipped, noted with secrets masked, and reported as incomplete.
            if (rel.Length == 0) throw;
            skipped.Add(rel);
            plan.Notes.Add(string.Format(L10n.T("Listelenemedi: {0} ({1})"), dir, SessionSecretMask.MaskAll(ex.Message)));
            return false;
        }
        var ok = true;
        foreach (var e in list)
        {
            // Some servers list these self and parent entries, which must not be recursed into.
            if (e.Name is "." or "..") continue;
            var relp = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
            var full = RemotePath.Combine(dir, e.Name);
            // The publish folder is skipped only at the top level, matching where PublishPaths
            // places it inside a site.
            if (RemotePath.IsUnsafeName(e.Name) || (rel.Length == 0 && e.Name == PublishPaths.FolderName)
                || excluded.Any(x => RemoteDirCache.IsSelfOrUnder(full, x)))
            { skipped.Add(relp); continue; }
            // Another transfer's side file is not a site file: never compared, never deleted.
            if (LocalStaging.IsTempName(e.Name)) { skipped.Add(relp); continue; }
            if (e.IsLink) { skipped.Add(relp); continue; }
            // Non-link files are recorded and compared later, and they are not descended into.
            if (!e.IsDirectory) { files[relp] = e; continue; }
            // Each folder passes the guard before descent, and a failed check is noted with the
            // folder's full path.
            var check = await guard.CheckAsync(dir, e, ct).ConfigureAwait(false);
            if (!check.Safe) { skipped.Add(relp); plan.Notes.Add(check.Describe(full)); continue; }
            if (RemotePath.TooDeep(full)) { skipped.Add(relp); continue; }
            dirs.Add(relp);
            // Walking continues after a failed sibling, so every problem is noted, while the
            // result stays false once any branch failed.
            ok &= await WalkRemoteAsync(c, guard, full, relp, excluded, files, dirs, skipped, plan, ct).ConfigureAwait(false);
        }
        return ok;
    }
}
