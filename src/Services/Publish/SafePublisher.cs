/*
 * Publishes a local folder's planned changes to a remote site and can roll a recorded publish
 * back. PublishAsync uploads added and changed files into a staging folder under a publish root.
 * It then uses renames to move displaced live files into a backup folder and staged files into
 * place, adding each finished rename to a journal. If that phase fails, UndoAsync replays the
 * journal backwards, moving a file back only after checking existence and content identity. On
 * success a JSON manifest in the backup folder feeds HistoryAsync and RollbackAsync, and older
 * backups are pruned; the instance keeps unsynchronized state (directory cache, in-flight rename,
 * moved-file identities) across these calls.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Publish;

/// <summary>
/// Hazırla → değiştir → temizle yayını. Yarım yükleme canlı siteye hiç dokunmaz:
/// 1) yeni dosyalar hazırlık klasörüne yüklenir (canlı site HENÜZ değişmedi)
/// 2) taşıma günlüğüyle: değişenler/silinenler yedek klasörüne taşınır, hazırlık dosyaları
///    yerlerine alınır — yarım kalırsa önceki hale dön
/// 3) yayın kaydı + eski yedek temizliği
/// </summary>
public sealed class SafePublisher
{
    /// <summary>
    /// Always a ReconnectingClient: the constructor wraps any other client with Enabled set, and
    /// UndoAsync passes it to ConnectionFence.
    /// </summary>
    private readonly IRemoteClient _c;
    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// The rename that has been issued but not yet journaled. It stays set when RenameAsync throws,
    /// so UndoAsync can inspect both ends and decide whether that rename actually happened.
    /// </summary>
    private (string From, string To)? _inFlight;
    /// <summary>
    /// 256 MiB. Larger files are neither hashed locally nor downloaded for hashing, so their
    /// identity is null unless the server supplies a checksum, and undo then keeps them in place
    /// rather than moving them.
    /// </summary>
    private const long MaxVerifyBytes = 268435456L;
    /// <summary>
    /// 8 MiB cap passed to RemoteRead.AllBytesAsync; a null read result makes the manifest count as
    /// absent.
    /// </summary>
    private const long MaxManifestBytes = 8388608L;
    /// <summary>
    /// Time limit for reading the backup history during pruning; exceeding it skips the prune with
    /// a warning instead of failing.
    /// </summary>
    private static readonly TimeSpan PruneBudget = TimeSpan.FromSeconds(60);

    public static string BinaryNote => L10n.T("Güvenli yayın dosyaları ikili aktarır; ASCII/Otomatik ayarı uygulanmaz, satır sonları korunur.");

    /// <summary>
    /// Normalized remote directories that MkdirsAsync has created or attempted. Entries are never
    /// removed, so later calls skip those paths without asking the server.
    /// </summary>
    private readonly HashSet<string> _madeDirs = new(StringComparer.Ordinal);
    /// <summary>
    /// Identity of each moved file, taken before its rename, keyed as from + "\n" + to. UndoAsync
    /// compares it with what is at the destination before moving anything back.
    /// </summary>
    private readonly Dictionary<string, Ident?> _movedId = new(StringComparer.Ordinal);

    public SafePublisher(IRemoteClient client, Action<LogLevel, string>? log = null)
    {
        // An existing ReconnectingClient is used as is; any other client is wrapped.
        _c = client as ReconnectingClient ?? new ReconnectingClient(client) { Enabled = true };
        // A null log becomes a no-op, so every _log call can run unchecked.
        _log = log ?? ((_, _) => { });
    }

    /// <summary>
    /// Size is -1 when the identity came from a server checksum. A digest is an empty string when
    /// unknown, and digests are uppercase hex to match Convert.ToHexString.
    /// </summary>
    internal sealed record Ident(long Size, string Sha256, string Md5);

    /// <summary>
    /// Streams the file once through both SHA-256 and MD5 in 81920-byte blocks, so either algorithm
    /// a server offers can be compared later. Any error, such as a missing file, gives null, the
    /// same as an oversized file.
    /// </summary>
    private static Ident? HashLocal(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            if (fs.Length > MaxVerifyBytes) return null;
            using var sha = SHA256.Create();
            using var md5 = MD5.Create();
            var buf = new byte[81920];
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                md5.TransformBlock(buf, 0, n, null, 0);
            }
            // A zero-length final block completes both hashes so their Hash properties are set.
            sha.TransformFinalBlock(buf, 0, 0);
            md5.TransformFinalBlock(buf, 0, 0);
            return new Ident(fs.Length, Convert.ToHexString(sha.Hash!), Convert.ToHexString(md5.Hash!));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers a server checksum, SHA256 before MD5, and uppercases it. If the server offers
    /// neither or the call fails, it falls back to downloading and hashing. Only cancellation of ct
    /// escapes; every other exception is swallowed.
    /// </summary>
    internal async Task<Ident?> RemoteIdentAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var sum = await _c.TryGetChecksumAsync(path, ct);
            if (sum is { } s && s.Item1 == "SHA256" && !string.IsNullOrEmpty(s.Item2))
                return new Ident(-1, s.Item2.ToUpperInvariant(), "");
            if (sum is { } m && m.Item1 == "MD5" && !string.IsNullOrEmpty(m.Item2))
                return new Ident(-1, "", m.Item2.ToUpperInvariant());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return await DownloadIdentAsync(path, ct);
    }

    /// <summary>
    /// Lists the parent folder to find a non-directory entry with exactly this name. A missing or
    /// oversized entry returns null without downloading; otherwise it downloads to a temp file,
    /// hashes it, and always deletes the temp file.
    /// </summary>
    private async Task<Ident?> DownloadIdentAsync(string path, CancellationToken ct)
    {
        var tmp = AppPaths.NewTempFile("obnotra-yayin-ozet-");
        try
        {
            var entry = (await RemoteClientChain.ListAllAsync(_c, RemotePath.Parent(path), ct))
                .FirstOrDefault(x => string.Equals(x.Name, RemotePath.Name(path), StringComparison.Ordinal) && !x.IsDirectory);
            if (entry == null || entry.Size > MaxVerifyBytes) return null;
            await LocalStaging.DownloadDirectAsync(_c, path, tmp, null, ct, false, null, null, true);
            return HashLocal(tmp);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return null;
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Returns true or false when a comparison is possible, null when it is not. A server digest is
    /// used only if want holds that algorithm. Example: want carries only MD5 and the server
    /// reports SHA256, so the download path decides. All calls use CancellationToken.None, as does
    /// UndoAsync, its caller.
    /// </summary>
    internal async Task<bool?> MatchesAsync(Ident want, string path)
    {
        try
        {
            var sum = await _c.TryGetChecksumAsync(path, CancellationToken.None);
            if (sum is { } s && s.Item1 == "SHA256" && want.Sha256.Length > 0)
                return string.Equals(s.Item2, want.Sha256, StringComparison.OrdinalIgnoreCase);
            if (sum is { } m && m.Item1 == "MD5" && want.Md5.Length > 0)
                return string.Equals(m.Item2, want.Md5, StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        var got = await DownloadIdentAsync(path, CancellationToken.None);
        if (got == null) return null;
        if (want.Sha256.Length > 0) return string.Equals(got.Sha256, want.Sha256, StringComparison.OrdinalIgnoreCase);
        if (want.Md5.Length > 0) return string.Equals(got.Md5, want.Md5, StringComparison.OrdinalIgnoreCase);
        // A want with both digests empty cannot be compared; UndoAsync treats this null as a
        // mismatch.
        return null;
    }

    /// <summary>
    /// An outside root is created and then listed to prove it can be used. Any failure other than
    /// cancellation logs a warning and switches to the inside fallback. Every inside root, whether
    /// the first choice or the fallback, gets the .htaccess protection, and Inside is true.
    /// </summary>
    public async Task<(string Root, bool Inside)> PrepareRootAsync(string remoteRoot, CancellationToken ct)
    {
        var (root, inside) = PublishPaths.For(remoteRoot);
        if (!inside)
        {
            try
            {
                await MkdirsAsync(root, ct);
                await _c.ListAsync(root, ct);
                return (root, false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log(LogLevel.Warn, L10n.T("Yayın klasörü sitenin dışında açılamadı, sitenin içinde açılıyor:") + " " + SessionSecretMask.MaskAll(ex.Message));
                root = PublishPaths.InsideFallback(remoteRoot);
            }
        }
        await MkdirsAsync(root, ct);
        await ProtectAsync(root, ct);
        return (root, true);
    }

    /// <summary>
    /// Writes an Apache access file to a local temp file and uploads it under the lock. "Require
    /// all denied" covers newer Apache, and "Deny from all" applies only when mod_authz_core is
    /// absent. The warning is logged on every call.
    /// </summary>
    private async Task ProtectAsync(string root, CancellationToken ct)
    {
        var path = root + "/.htaccess";
        _log(LogLevel.Warn, L10n.T("Yayın yedekleri sitenin İÇİNDE tutuluyor (dışına yazılamadı). Apache dışı sunucularda (nginx, LiteSpeed) bu klasörün web'den açılmadığını denetleyin; eski PHP dosyaları orada çalışabilir."));
        var tmp = AppPaths.NewTempFile("obnotra-htaccess-");
        try
        {
            await File.WriteAllTextAsync(tmp, "# obnoTra güvenli yayın: eski sürümler ve hazırlık dosyaları web'den açılmaz\nRequire all denied\n<IfModule !mod_authz_core.c>\nDeny from all\n</IfModule>\n", ct);
            await RemoteWriteLocks.UploadLockedAsync(_c, tmp, path, null, ct);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Each precondition throws before any remote work. PublishException's boolean is true wherever
    /// the live site is left as it was, clean after an undo, and false once it has changed.
    /// </summary>
    public async Task<PublishManifest> PublishAsync(
        PublishPlan plan, PublishOptions opt, CancellationToken ct,
        IProgress<(int Done, int Total, string File)>? progress = null)
    {
        if (plan.RootBlocked) throw new PublishException(plan.RootNote ?? L10n.T("Yayın kökü güvenli değil; yayın yapılmadı."), true);
        if (plan.IsEmpty) throw new PublishException(L10n.T("Yayınlanacak değişiklik yok."), true);
        if (!LocalRootPin.Verify(plan.LocalRoot, plan.LocalRootPin, out _, out var why))
            throw new PublishException(why, true);
        // Every transfer inside this block runs under ForceBinary; see BinaryNote.
        using (FtpRemoteClient.ForceBinary(_c))
        {
            var (root, _) = await PrepareRootAsync(plan.RemoteRoot, ct);
            // Unique among existing backup folders; the same id names both the stage and backup
            // folders.
            var id = await NewIdAsync(root, "", ct);
            var stage = PublishPaths.Stage(root, id);
            var backup = PublishPaths.Backup(root, id);
            var files = backup + "/dosyalar";
            var uploads = plan.Items.Where(i => i.Action != PublishAction.Delete).ToList();
            // Hashes of the pinned local files, later given to MoveAsync as the known identity of
            // staged files so no remote hashing is needed for them.
            var localIds = new Dictionary<string, Ident?>(StringComparer.Ordinal);
            _log(LogLevel.Info, string.Format(L10n.T("Yayın {0}: {1} dosya hazırlık klasörüne yükleniyor..."), id, uploads.Count));
            try
            {
                var n = 0;
                foreach (var it in uploads)
                {
                    ct.ThrowIfCancellationRequested();
                    var requested = Path.Combine(plan.LocalRoot, it.Rel.Replace('/', Path.DirectorySeparatorChar));
                    // HoldChain resolves the item against the pinned local root and outputs the
                    // real path in local. A null result becomes an IOException, which the catch
                    // below turns into a PublishException.
                    using (LocalRootPin.HoldChain(plan.LocalRoot, plan.LocalRootPin, requested, out var local, out var err) ?? throw new IOException(err))
                    {
                        var dst = stage + "/" + it.Rel;
                        localIds[it.Rel] = HashLocal(local);
                        await MkdirsAsync(RemotePath.Parent(dst), ct);
                        await RemoteWriteLocks.UploadLockedAsync(_c, local, dst, null, ct);
                        // A negative remote size means the server could not report one, and the
                        // check is skipped. Example: remote 1000 and local 1024 bytes throws.
                        var remoteSize = await _c.GetFileSizeAsync(dst, ct);
                        var localSize = new FileInfo(local).Length;
                        if (remoteSize >= 0 && remoteSize != localSize)
                            throw new IOException(string.Format(L10n.T("Yüklenen dosyanın boyutu tutmuyor: {0} ({1}/{2} bayt)"), it.Rel, remoteSize, localSize));
                        // Copies the local last-write time, which is local time, not UTC.
                        await _c.SetModifiedTimeAsync(dst, File.GetLastWriteTime(local), ct);
                        // n counts only uploads while Total counts every item. With 3 uploads and
                        // 2 deletes the reports run 1/5 to 3/5.
                        progress?.Report((++n, plan.Items.Count, it.Rel));
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing live has moved yet, so deleting the stage is the only cleanup needed.
                await TryDeleteDirAsync(stage);
                throw new PublishException(L10n.T("Yayın yükleme sırasında yarıda kaldı; canlı site DEĞİŞMEDİ.") + " " + SessionSecretMask.MaskAll(ex.Message), true, ex);
            }

            // Completed renames in order; UndoAsync walks them backwards.
            var journal = new List<(string From, string To)>();
            // Add items whose destination already existed at swap time. The manifest records them
            // as Change, so a rollback restores the file they displaced.
            var displacedAdds = new HashSet<string>(StringComparer.Ordinal);
            _log(LogLevel.Info, L10n.T("Dosyalar yerine geçiriliyor..."));
            try
            {
                foreach (var it in plan.Items)
                {
                    ct.ThrowIfCancellationRequested();
                    var dst = RemotePath.Combine(plan.RemoteRoot, it.Rel);
                    // Delete permission is checked again at swap time; the throw lands in the
                    // catch below, which undoes earlier moves.
                    if (it.Action == PublishAction.Delete && !UploadDeletePolicy.Allows(_c, it.Rel, opt.LocalIncludesHidden))
                        throw new PublishException(L10n.T("Gizli uzak öğenin silme izni değişti; yeniden karşılaştırın."), false);
                    // A live file is moved aside before the staged file is renamed onto its path,
                    // so each rename targets a free path. Those two journal entries come in that
                    // order.
                    var displace = it.Action is PublishAction.Change or PublishAction.Delete
                        || (it.Action == PublishAction.Add && await _c.FileExistsAsync(dst, ct));
                    if (displace)
                    {
                        await MoveAsync(dst, files + "/" + it.Rel, journal, ct);
                        if (it.Action == PublishAction.Add) displacedAdds.Add(it.Rel);
                    }
                    if (it.Action is PublishAction.Add or PublishAction.Change)
                        await MoveAsync(stage + "/" + it.Rel, dst, journal, ct, localIds.GetValueOrDefault(it.Rel));
                }
            }
            catch (Exception ex)
            {
                // The stage and backup folders are deleted only after a clean undo; otherwise they
                // remain, holding the kept copies named in the message.
                var (clean, kept) = await UndoAsync(journal);
                if (clean)
                {
                    await TryDeleteDirAsync(stage);
                    await TryDeleteDirAsync(backup);
                }
                throw new PublishException((clean
                    ? L10n.T("Yayın yarıda kaldı ve geri alındı; site önceki halinde.")
                    : L10n.T("Yayın yarıda kaldı ve TAMAMEN geri alınamadı — günlükteki dosyaları kontrol edin.") + Kept(kept))
                    + " " + SessionSecretMask.MaskAll(ex.Message), clean, ex);
            }

            // With no git data, GitCommit is null and GitDirty is false.
            var git = GitInfo.Read(plan.LocalRoot);
            var man = new PublishManifest
            {
                Id = id,
                TimeUtc = DateTime.UtcNow,
                App = "2.37.0-rc.1",
                Source = Path.GetFileName(plan.LocalRoot.TrimEnd('\\', '/')),
                GitCommit = git?.Item1,
                GitDirty = git?.Item2 ?? false,
                Items = plan.Items.Select(i => new ManifestItem
                {
                    Path = i.Rel,
                    Action = displacedAdds.Contains(i.Rel) ? PublishAction.Change : i.Action
                }).ToList()
            };
            try
            {
                // The site has already changed, so this write ignores ct. Without a manifest,
                // ReadHistoryAsync skips the folder and rollback cannot find it.
                await WriteManifestAsync(backup, man, CancellationToken.None);
            }
            catch (Exception ex)
            {
                throw new PublishException(L10n.T("Yayın canlıya alındı ama kaydı yazılamadı; bu yayın geri alma listesinde görünmeyebilir.") + " " + SessionSecretMask.MaskAll(ex.Message), false, ex);
            }
            // The stage is removed only after the manifest exists; prune errors are logged, never
            // thrown.
            await TryDeleteDirAsync(stage);
            try
            {
                // The new id is passed so pruning always keeps this publish.
                await PruneAsync(root, opt.Keep, ct, id);
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warn, L10n.T("Eski yayın yedekleri temizlenemedi:") + " " + SessionSecretMask.MaskAll(ex.Message));
            }
            _log(LogLevel.Info, string.Format(L10n.T("Yayın {0} tamam: {1} yeni, {2} değişen, {3} kaldırılan."), id, plan.Adds, plan.Changes, plan.Deletes));
            return man;
        }
    }

    /// <summary>
    /// Tries the primary root, then the inside fallback. The first root that yields a non-empty
    /// list wins, and a root that throws is skipped. If none has entries, the result is empty.
    /// </summary>
    public async Task<List<PublishManifest>> HistoryAsync(string remoteRoot, CancellationToken ct)
    {
        var list = new List<PublishManifest>();
        foreach (var root in Roots(remoteRoot))
        {
            try
            {
                list = await ReadHistoryAsync(root, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                continue;
            }
            if (list.Count > 0) break;
        }
        return list;
    }

    /// <summary>
    /// A folder counts only if its name passes ValidId and its manifest's Id equals that name.
    /// Newest TimeUtc comes first; ties sort by Id descending ordinally, so "X-2" precedes "X".
    /// </summary>
    private async Task<List<PublishManifest>> ReadHistoryAsync(string root, CancellationToken ct)
    {
        var entries = await _c.ListAsync(PublishPaths.Backups(root), ct);
        var list = new List<PublishManifest>();
        foreach (var d in entries.Where(d => d.IsDirectory && PublishPaths.ValidId(d.Name)))
        {
            var man = await ReadManifestAsync(PublishPaths.Backup(root, d.Name), ct);
            if (man != null && man.Id == d.Name) list.Add(man);
        }
        return list.OrderByDescending(m => m.TimeUtc).ThenByDescending(m => m.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A null id selects the newest publish. The id and every item path are validated before
    /// anything moves. Current live files go into a new "-geri" backup, and the inverse manifest
    /// makes the rollback itself reversible.
    /// </summary>
    public async Task<PublishManifest> RollbackAsync(string remoteRoot, string? id, CancellationToken ct)
    {
        using (FtpRemoteClient.ForceBinary(_c))
        {
            remoteRoot = PublishPaths.Norm(remoteRoot);
            var history = await HistoryAsync(remoteRoot, ct);
            var target = id == null ? history.FirstOrDefault() : history.FirstOrDefault(h => h.Id == id);
            if (target == null) throw new PublishException(L10n.T("Geri alınacak yayın bulunamadı."), true);
            if (!PublishPaths.ValidId(target.Id))
                throw new PublishException(L10n.T("Yayın kaydında güvensiz yol var; geri alma durduruldu:") + " " + target.Id, true);
            // History may come from either root, so the root holding this id's manifest is found
            // again.
            var root = await FindRootOfAsync(remoteRoot, target.Id, ct);
            var oldFiles = PublishPaths.Backup(root, target.Id) + "/dosyalar";
            // Computed before any moves, so the new backup name cannot collide with an existing
            // folder.
            var rid = await NewIdAsync(root, "-geri", ct);
            var newFiles = PublishPaths.Backup(root, rid) + "/dosyalar";
            foreach (var item in target.Items)
            {
                if (!PublishPaths.SafeRel(item.Path))
                    throw new PublishException(L10n.T("Yayın kaydında güvensiz yol var; geri alma durduruldu:") + " " + item.Path, true);
            }
            var journal = new List<(string From, string To)>();
            var inverse = new List<ManifestItem>();
            _log(LogLevel.Info, string.Format(L10n.T("Yayın {0} geri alınıyor..."), target.Id));
            try
            {
                // Items are undone in reverse manifest order.
                foreach (var it in Enumerable.Reverse(target.Items))
                {
                    ct.ThrowIfCancellationRequested();
                    var live = RemotePath.Combine(remoteRoot, it.Path);
                    bool hadLive;
                    switch (it.Action)
                    {
                        // A file the publish added is moved into the new backup; if it is already
                        // gone, nothing is recorded.
                        case PublishAction.Add:
                            if (await _c.FileExistsAsync(live, ct))
                            {
                                await MoveAsync(live, newFiles + "/" + it.Path, journal, ct);
                                inverse.Add(new ManifestItem { Path = it.Path, Action = PublishAction.Delete });
                            }
                            break;
                        // The current live file, if any, is set aside before the old copy is
                        // restored onto its path. The inverse is Change when a live file existed,
                        // Add otherwise.
                        case PublishAction.Change:
                            hadLive = await _c.FileExistsAsync(live, ct);
                            if (hadLive) await MoveAsync(live, newFiles + "/" + it.Path, journal, ct);
                            await MoveAsync(oldFiles + "/" + it.Path, live, journal, ct);
                            inverse.Add(new ManifestItem { Path = it.Path, Action = hadLive ? PublishAction.Change : PublishAction.Add });
                            break;
                        case PublishAction.Delete:
                            hadLive = await _c.FileExistsAsync(live, ct);
                            if (hadLive) await MoveAsync(live, newFiles + "/" + it.Path, journal, ct);
                            var oldPath = oldFiles + "/" + it.Path;
                            // A missing backup copy throws with its path before this item's
                            // restore rename, triggering the undo below.
                            if (!await _c.FileExistsAsync(oldPath, ct)) throw new IOException(oldPath);
                            await MoveAsync(oldPath, live, journal, ct);
                            inverse.Add(new ManifestItem { Path = it.Path, Action = hadLive ? PublishAction.Change : PublishAction.Add });
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                var (clean, _) = await UndoAsync(journal);
                throw new PublishException((clean
                    ? L10n.T("Geri alma yarıda kaldı ve geri sarıldı; site geri almadan önceki halinde.")
                    : L10n.T("Geri alma yarıda kaldı ve TAMAMEN geri sarılamadı — günlükteki dosyaları kontrol edin."))
                    + " " + SessionSecretMask.MaskAll(ex.Message), clean, ex);
            }
            // Items were collected in reverse walk order; reversing restores the original manifest
            // order.
            inverse.Reverse();
            var man = new PublishManifest
            {
                Id = rid,
                TimeUtc = DateTime.UtcNow,
                App = "2.37.0-rc.1",
                Source = target.Source,
                RollbackOf = target.Id,
                Items = inverse
            };
            // Written with CancellationToken.None because the site has already changed.
            await WriteManifestAsync(PublishPaths.Backup(root, rid), man, CancellationToken.None);
            // Deleting the target's backup removes its manifest, so the rolled-back publish leaves
            // the history.
            await TryDeleteDirAsync(PublishPaths.Backup(root, target.Id));
            _log(LogLevel.Info, string.Format(L10n.T("Yayın {0} geri alındı ({1} dosya)."), target.Id, inverse.Count));
            return man;
        }
    }

    /// <summary>
    /// Primary root first; the inside fallback is yielded only when the primary is outside the
    /// site.
    /// </summary>
    private static IEnumerable<string> Roots(string remoteRoot)
    {
        var (root, inside) = PublishPaths.For(remoteRoot);
        yield return root;
        if (!inside) yield return PublishPaths.InsideFallback(remoteRoot);
    }

    private async Task<string> FindRootOfAsync(string remoteRoot, string id, CancellationToken ct)
    {
        foreach (var root in Roots(remoteRoot))
        {
            if (await ReadManifestAsync(PublishPaths.Backup(root, id), ct) != null) return root;
        }
        throw new PublishException(L10n.T("Geri alınacak yayın bulunamadı."), true);
    }

    /// <summary>
    /// The base is the UTC time to the second plus the suffix. If it is taken, -2, -3 and so on are
    /// tried: with base and base-2 both present, base-3 is returned. A failed listing counts as no
    /// existing folders.
    /// </summary>
    private async Task<string> NewIdAsync(string root, string suffix, CancellationToken ct)
    {
        var baseId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + suffix;
        IReadOnlyList<RemoteEntry> existing;
        try
        {
            existing = await _c.ListAsync(PublishPaths.Backups(root), ct);
        }
        catch
        {
            existing = Array.Empty<RemoteEntry>();
        }
        var id = baseId;
        for (var n = 2; existing.Any(e => e.Name == id); n++)
            id = baseId + "-" + n.ToString();
        return id;
    }

    /// <summary>
    /// The target's parent is created first. The source identity is captured before the rename so
    /// UndoAsync can later confirm the file at the destination is unchanged. The journal is
    /// appended only after RenameAsync returns; until then _inFlight marks the pair.
    /// </summary>
    private async Task MoveAsync(string from, string to, List<(string From, string To)> journal, CancellationToken ct, Ident? known = null)
    {
        await MkdirsAsync(RemotePath.Parent(to), ct);
        _movedId[from + "\n" + to] = known ?? await RemoteIdentAsync(from, ct);
        _inFlight = (from, to);
        await _c.RenameAsync(from, to, ct);
        journal.Add((from, to));
        _inFlight = null;
    }

    private static string Kept(List<string> kept)
    {
        if (kept.Count != 0)
            return " " + L10n.T("Korunan kopyalar (kurtarma):") + " " + string.Join(", ", kept);
        return "";
    }

    /// <summary>
    /// Three states: null means the check itself failed, which UndoAsync treats as unknown.
    /// </summary>
    private async Task<bool?> ExistsAsync(string path)
    {
        try
        {
            return await _c.FileExistsAsync(path, CancellationToken.None);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Clean is false if any entry could not be verified or moved back. Kept lists the paths left
    /// in place for manual recovery.
    /// </summary>
    private async Task<(bool Clean, List<string> Kept)> UndoAsync(List<(string From, string To)> journal)
    {
        var ok = true;
        var kept = new List<string>();
        try
        {
            // A failed reconnect here is only logged; each entry below calls ReadyAsync again.
            await ConnectionFence.ReadyAsync(_c, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log(LogLevel.Warn, L10n.T("Geri alma öncesi yeniden bağlanılamadı: ") + SessionSecretMask.MaskAll(ex.Message));
        }
        // Works on a copy of the journal, possibly extended by the in-flight rename.
        var todo = new List<(string From, string To)>(journal);
        if (_inFlight is { } f)
        {
            _inFlight = null;
            var atFrom = await ExistsAsync(f.From);
            var atTo = await ExistsAsync(f.To);
            // A file only at To means the rename happened, so it is undone too. A file only at
            // From means it never happened. Any other result (both, neither, unknown) keeps both
            // paths and marks the undo unclean.
            if (atTo == true && atFrom == false)
            {
                todo.Add(f);
            }
            else if (!(atFrom == true && atTo == false))
            {
                ok = false;
                kept.Add(f.From);
                kept.Add(f.To);
                _log(LogLevel.Error, string.Format(L10n.T("Sonucu belirsiz taşıma doğrulanamadı; kopyalar korunuyor: {0} / {1}"), f.From, f.To));
            }
        }
        // Reverse order frees live paths first. For a Change, the journal holds live→backup then
        // stage→live, so undo moves live→stage before backup→live.
        for (var i = todo.Count - 1; i >= 0; i--)
        {
            var (from, to) = todo[i];
            _movedId.TryGetValue(from + "\n" + to, out var want);
            for (var round = 0; ; round++)
            {
                long gen;
                try
                {
                    // The generation from ReadyAsync is handed to WriteAsync; a
                    // ConnectionChangedException in rounds 0 and 1 retries, so there are at most
                    // three attempts.
                    gen = await ConnectionFence.ReadyAsync(_c, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    ok = false;
                    kept.Add(to);
                    _log(LogLevel.Error, string.Format(L10n.T("Geri alınamadı: {0} → {1}: {2}"), to, from, SessionSecretMask.MaskAll(ex.Message)));
                    break;
                }
                var atTo = await ExistsAsync(to);
                var atFrom = await ExistsAsync(from);
                // Already back in place, for example after an earlier round's rename went through
                // despite an exception.
                if (atTo == false && atFrom == true) break;
                if (!(atTo == true && atFrom == false))
                {
                    ok = false;
                    kept.Add(to);
                    _log(LogLevel.Error, string.Format(L10n.T("Geri alınamadı (durum doğrulanamadı; kopya korunuyor): {0} → {1}"), to, from));
                    break;
                }
                // A missing identity, a mismatch or an unknown result keeps the file rather than
                // overwriting the original with content that may have changed.
                if (want == null || await MatchesAsync(want, to) != true)
                {
                    ok = false;
                    kept.Add(to);
                    _log(LogLevel.Error, string.Format(L10n.T("Geri alınmadı: {0} taşındıktan sonra değişmiş ya da kimliği doğrulanamadı; dosya ve yedek korunuyor."), to));
                    break;
                }
                try
                {
                    await MkdirsAsync(RemotePath.Parent(from), CancellationToken.None);
                    await ConnectionFence.WriteAsync(_c, gen, (c, t) => c.RenameAsync(to, from, t), CancellationToken.None);
                }
                catch (ConnectionChangedException) when (round < 2)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    ok = false;
                    kept.Add(to);
                    _log(LogLevel.Error, string.Format(L10n.T("Geri alınamadı: {0} → {1}: {2}"), to, from, SessionSecretMask.MaskAll(ex.Message)));
                }
                // Reached after a successful rename or a non-retryable failure.
                break;
            }
        }
        return (ok, kept);
    }

    /// <summary>
    /// Walks from the top down, so "/a/b/c" creates "/a", "/a/b", "/a/b/c". Errors other than
    /// cancellation are ignored and the path is still cached as made.
    /// </summary>
    private async Task MkdirsAsync(string path, CancellationToken ct)
    {
        path = PublishPaths.Norm(path);
        if (path == "/" || _madeDirs.Contains(path)) return;
        var cur = "";
        foreach (var part in path.Trim('/').Split('/'))
        {
            cur = cur + "/" + part;
            if (_madeDirs.Contains(cur)) continue;
            try
            {
                await _c.CreateDirectoryAsync(cur, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            _madeDirs.Add(cur);
        }
    }

    /// <summary>
    /// Best effort: every error is swallowed and the call cannot be cancelled.
    /// </summary>
    private async Task TryDeleteDirAsync(string path)
    {
        try
        {
            await _c.DeleteDirectoryAsync(path, CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// Serializes indented JSON to a temp file, uploads it as manifest.json under the write lock,
    /// and always deletes the temp file.
    /// </summary>
    private async Task WriteManifestAsync(string backupDir, PublishManifest man, CancellationToken ct)
    {
        await MkdirsAsync(backupDir, ct);
        var tmp = AppPaths.NewTempFile("obnotra-manifest-");
        try
        {
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(man, new JsonSerializerOptions { WriteIndented = true }), ct);
            await RemoteWriteLocks.UploadLockedAsync(_c, tmp, backupDir + "/manifest.json", null, ct);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Returns null for a missing, oversized, unreadable or invalid manifest; only cancellation
    /// propagates.
    /// </summary>
    private async Task<PublishManifest?> ReadManifestAsync(string backupDir, CancellationToken ct)
    {
        try
        {
            var path = backupDir + "/manifest.json";
            if (!await _c.FileExistsAsync(path, ct)) return null;
            var bytes = await RemoteRead.AllBytesAsync(_c, path, MaxManifestBytes, ct);
            if (bytes == null) return null;
            return JsonSerializer.Deserialize<PublishManifest>((ReadOnlySpan<byte>)bytes);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The history read is bounded by PruneBudget, linked to ct. A timeout warns and returns, while
    /// user cancellation throws. At least one backup is kept: keep 0 still keeps 1, and keep 3 with
    /// 5 backups deletes the 2 oldest.
    /// </summary>
    private async Task PruneAsync(string root, int keep, CancellationToken ct, string? protectId = null)
    {
        try
        {
            List<PublishManifest>? history;
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                budget.CancelAfter(PruneBudget);
                try
                {
                    history = await ReadHistoryAsync(root, budget.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    history = null;
                }
                if (history == null || budget.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                    _log(LogLevel.Warn, L10n.T("Eski yayın yedekleri temizlenemedi:") + " " + PruneBudget.TotalSeconds.ToString() + " s");
                    return;
                }
            }
            if (protectId != null)
            {
                var at = history.FindIndex(m => m.Id == protectId);
                // At index 0 it is already first; -1 means not found, and nothing moves.
                if (at > 0)
                {
                    var keepFirst = history[at];
                    history.RemoveAt(at);
                    history.Insert(0, keepFirst);
                }
            }
            foreach (var m in history.Skip(Math.Max(1, keep)))
            {
                ct.ThrowIfCancellationRequested();
                await TryDeleteDirAsync(PublishPaths.Backup(root, m.Id));
                _log(LogLevel.Info, string.Format(L10n.T("Eski yayın yedeği silindi: {0}"), m.Id));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log(LogLevel.Warn, L10n.T("Eski yayın yedekleri temizlenemedi:") + " " + SessionSecretMask.MaskAll(ex.Message));
        }
    }
}
