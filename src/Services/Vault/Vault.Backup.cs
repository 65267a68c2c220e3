/*
 * Backup, restore, integrity check, retention and pruning run here on top of the shared index,
 * pack writer and lock kept by the rest of the class. Every operation that changes the vault
 * (BackupAsync, ForgetAsync, PruneAsync) runs inside AcquireLockAsync/ReleaseLockAsync and reloads
 * the index and snapshot list under that lock. A backup reuses the parent snapshot's chunk lists
 * for unchanged files, chunks and adds the rest, then stores the tree, commits the index, confirms
 * the packs exist and writes the snapshot record last. Restore and check read blobs back and
 * compare whole-file SHA-256 sums with the tree. Forget deletes only snapshot records, and prune
 * then drops or repacks packs whose blobs no snapshot references. When a backup or prune fails,
 * the writer buffers are reset and the index is marked unloaded so the next use reloads it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Vault;

// Kasa — geri yükleme, denetim, saklama ve budama.
public sealed partial class Vault
{
    // ------------------------------------------------------------------ yedek alma

    /// <summary>Kaynağın yeni bir yedeğini alır. Aynı kaynağın son yedeğindeki boyu ve tarihi
    /// değişmemiş dosyaların parçaları yeniden okunmadan kullanılır; öbürleri parçalanır, kasada
    /// olmayan parçalar sıkıştırılıp şifrelenerek paketlere eklenir. Okunamayan öğeler atlanıp
    /// sayılır (Stats.Failed); kasaya yazılamazsa yedek kaydı yazılmaz.</summary>
    public async Task<SnapshotDoc> BackupAsync(IVaultSource src, BackupOptions opt, IProgress<string>? progress, CancellationToken ct)
    {
        // The lock is taken before anything is read, so the index and snapshot list loaded next
        // cannot be changed by another locked operation while the backup runs; the finally below
        // releases it on every path.
        await AcquireLockAsync("yedek", ct).ConfigureAwait(false);
        try
        {
            // Reloaded under the lock: another machine's prune may have removed packs since open.
            await LoadIndexAsync(ct, force: true).ConfigureAwait(false);
            // SnapshotsAsync sorts newest first (by time, then id, both descending), so
            // FirstOrDefault picks the newest earlier backup of the same source label as the
            // parent.
            var snaps = await SnapshotsAsync(ct, force: true).ConfigureAwait(false);
            var parent = snaps.FirstOrDefault(s => s.Source == src.Label);   // en yenisi önce
            // Maps each relative path to its entry in the parent tree, compared byte for byte;
            // TryAdd keeps the first entry if a path appears twice.
            var prev = new Dictionary<string, TreeFile>(StringComparer.Ordinal);
            // If the parent tree cannot be decrypted or parsed, the exception is thrown before any
            // entry is added, prev stays empty, and every file is read again; any other exception
            // type aborts the backup.
            if (parent is not null)
                try { foreach (var f in (await LoadTreeAsync(parent, ct).ConfigureAwait(false)).Files) prev.TryAdd(f.Path, f); }
                catch (Exception ex) when (ex is VaultAuthException or VaultFormatException or JsonException)
                { Log(LogLevel.Warn, string.Format(L10n.T("Önceki yedek {0} okunamadı; bütün dosyalar yeniden okunuyor: {1}"), parent.Id, ex.Message)); }

            // UploadedBytes is a running total for this Vault instance, so the backup's own upload
            // is the difference taken after the final commit.
            long uploadedBefore = UploadedBytes;
            var stats = new SnapshotStats();
            var tree = new TreeDoc();
            // Records one unreadable item without stopping the backup. It is also handed to the
            // source enumerator, so enumeration errors are counted the same way.
            void Fail(string what)
            {
                stats.Failed++; stats.FailedPaths.Add(what);
                Log(LogLevel.Warn, what);
            }

            await foreach (var item in src.EnumerateAsync(Fail, ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                // Directories are recorded by relative path only and carry no content.
                if (item.IsDir) { tree.Dirs.Add(item.Rel); stats.Dirs++; continue; }
                // A default (unknown) modification time is stored as 0 ticks, and 0 disables the
                // fast reuse path below, so such files are always read again.
                long ticks = item.MtimeUtc == default ? 0 : item.MtimeUtc.ToUniversalTime().Ticks;
                // old stays null when the path is new for this source; that drives the NewFiles
                // count further down.
                prev.TryGetValue(item.Rel, out var old);
                // Same size and modification time: the old chunks are taken as they are, as long
                // as the index still holds every one of them. An unknown time is never trusted.
                if (old is not null && ticks != 0 && old.Size == item.Size && old.MtimeTicks == ticks && old.Chunks.All(Has))
                {
                    // The parent's entry is reused unchanged, including its chunk ids and SHA-256,
                    // so nothing is read and AddedBytes does not grow.
                    tree.Files.Add(old);
                    stats.Files++; stats.UnchangedFiles++; stats.Bytes += old.Size;
                    continue;
                }
                progress?.Report(string.Format(L10n.T("Yedekleniyor: {0}"), item.Rel));
                // Size starts at zero and grows chunk by chunk, so it records exactly the bytes
                // read even if the file changes size during the read.
                var tf = new TreeFile { Path = item.Rel, MtimeTicks = ticks };
                // Compression is decided once per file from its extension against the
                // Precompressed list.
                bool compress = Compressible(item.Rel);
                // Only opening and reading the source count as a failed file; errors writing to
                // the vault stop the whole backup.
                Stream input;
                // Only opening is guarded here; a failure counts the file as failed and moves on,
                // while cancellation still propagates.
                try { input = await src.OpenAsync(item, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { Fail(item.Rel + ": " + SessionSecretMask.MaskAll(ex.Message)); continue; }
                // The read error is held until after the stream is disposed, so the file is closed
                // before Fail runs and the loop continues.
                Exception? readError = null;
                await using (input)
                {
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // The chunker reads lazily, so all source reading happens inside MoveNext.
                    // That is why only MoveNext and Current sit inside the try below, and errors
                    // from AddBlobAsync escape and abort the backup.
                    using var chunks = Chunker.Split(input, Keys.Gear).GetEnumerator();
                    while (true)
                    {
                        byte[] chunk;
                        // A read error stops chunking this file; the chunks already added stay in
                        // the pack, unreferenced unless another file uses them.
                        try { if (!chunks.MoveNext()) break; chunk = chunks.Current; }
                        catch (Exception ex) when (ex is not OperationCanceledException) { readError = ex; break; }
                        // The chunk id is both the dedup key and the sealing label of the blob.
                        var id = Keys.Id(chunk);
                        // The whole-file hash covers the plaintext in order, which RestoreAsync
                        // and CheckAsync later recompute from the chunks.
                        sha.AppendData(chunk);
                        // AddBlobAsync returns false when the id is already indexed, pending or in
                        // flight. Example: a 3 MiB file in three 1 MiB chunks, one of them new,
                        // adds 1 MiB to AddedBytes.
                        if (await AddBlobAsync(id, chunk, compress, ct).ConfigureAwait(false)) stats.AddedBytes += chunk.Length;
                        // The id is listed even when the chunk was deduplicated, so the chunk list
                        // always rebuilds the full file.
                        tf.Chunks.Add(id); tf.Size += chunk.Length;
                    }
                    tf.Sha256 = Convert.ToHexStringLower(sha.GetHashAndReset());
                }
                // A file with a read error is left out of the tree entirely rather than stored
                // truncated.
                if (readError is not null) { Fail(item.Rel + ": " + SessionSecretMask.MaskAll(readError.Message)); continue; }
                tree.Files.Add(tf);
                stats.Files++; stats.Bytes += tf.Size;
                // A file that had to be re-read but hashes the same as before (for example, only
                // its time changed) counts as unchanged, not changed.
                if (old is null) stats.NewFiles++;
                else if (old.Sha256 == tf.Sha256) stats.UnchangedFiles++;
                else stats.ChangedFiles++;
                // RefreshLockAsync rewrites the lock only once the 30-minute interval has passed,
                // so calling it per file is cheap.
                await RefreshLockAsync(ct).ConfigureAwait(false);
            }

            progress?.Report(L10n.T("Yedek kaydı yazılıyor…"));
            // The tree is chunked into blobs like file content; the returned ids become the
            // snapshot's Tree list.
            var treeIds = await StoreTreeAsync(tree, ct).ConfigureAwait(false);
            // Flushes the last pack and writes an index file naming every new pack, so the
            // snapshot refers only to indexed blobs.
            await CommitIndexAsync(ct).ConfigureAwait(false);
            // Deduplicated chunks may live in packs written long ago; this confirms they still
            // exist remotely before the record that depends on them is written.
            await EnsurePacksPresentAsync(tree, treeIds, ct).ConfigureAwait(false);
            stats.UploadedBytes = UploadedBytes - uploadedBefore;
            var now = DateTime.UtcNow;
            var doc = new SnapshotDoc
            {
                Id = NewSnapshotId(now), TimeUtc = now, Host = Environment.MachineName, Source = src.Label,
                App = AppInfo.Name + " " + AppInfo.FullVersion, Parent = parent?.Id, Tree = treeIds, Stats = stats,
            };
            // The snapshot record is written last; if any earlier step throws, no record exists
            // and the uploaded packs stay as orphans for a later prune.
            await WriteSnapshotAsync(doc, ct).ConfigureAwait(false);
            Log(stats.Failed > 0 ? LogLevel.Warn : LogLevel.Info, string.Format(L10n.T("Yedek {0}: {1} dosya ({2}), {3} yeni, {4} değişmiş, {5} gönderildi, {6} hata."),
                doc.Id, stats.Files, Format.Size(stats.Bytes), stats.NewFiles, stats.ChangedFiles, Format.Size(stats.UploadedBytes), stats.Failed));
            return doc;
        }
        catch
        {
            // Drops pending and in-flight pack data so a later operation on this instance does not
            // upload or index it; errors here are ignored so the original exception is rethrown.
            try { await ResetWriterAsync().ConfigureAwait(false); } catch { }
            // Packs uploaded but never listed in an index file must not be trusted for dedup.
            _indexLoaded = false;
            throw;
        }
        finally { await ReleaseLockAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Collects the pack of every chunk in the tree plus every tree blob, then compares that set
    /// with one listing of packs/. A chunk not in Index throws at once; otherwise the number of
    /// absent packs is reported.
    /// </summary>
    private async Task EnsurePacksPresentAsync(TreeDoc tree, List<string> treeIds, CancellationToken ct)
    {
        var need = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in tree.Files.SelectMany(f => f.Chunks).Concat(treeIds))
        {
            // Ids are 64 hex characters, so the first 12 are shown as a short form in messages.
            if (!Index.TryGetValue(id, out var loc)) throw new VaultFormatException(L10n.T("Kasada eksik blok:") + " " + id[..12]);
            need.Add(loc.PackId);
        }
        var remote = await Store.ListFilesAsync("packs", ct).ConfigureAwait(false);
        var present = remote.Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
        var missing = need.Count(p => !present.Contains(p));
        if (missing > 0) throw new VaultFormatException(string.Format(L10n.T("Yedek kaydedilmedi: gereken {0} paket kasada yok (aynı anda başka bir temizlik çalışmış olabilir). Yedeği yeniden çalıştırın."), missing));
    }

    /// <summary>
    /// Resolves a snapshot in this order: empty or "son" gives the newest (the list is newest
    /// first), then an exact id, then a unique prefix. A prefix matching two ids throws instead of
    /// choosing one. The cached list is used unless already stale.
    /// </summary>
    public async Task<SnapshotDoc> FindSnapshotAsync(string id, CancellationToken ct)
    {
        var all = await SnapshotsAsync(ct).ConfigureAwait(false);
        if (all.Count == 0) throw new VaultFormatException(L10n.T("Kasada hiç yedek yok."));
        if (string.IsNullOrEmpty(id) || id == "son") return all[0];
        var exact = all.FirstOrDefault(s => s.Id == id);
        if (exact is not null) return exact;
        var pre = all.Where(s => s.Id.StartsWith(id, StringComparison.Ordinal)).ToList();
        if (pre.Count > 1) throw new VaultFormatException(string.Format(L10n.T("'{0}' birden çok yedekle eşleşiyor; kimliği daha uzun yazın."), id));
        return pre.FirstOrDefault() ?? throw new VaultFormatException(L10n.T("Yedek bulunamadı:") + " " + id);
    }

    /// <summary>
    /// A null or empty include list keeps everything. Each pattern is trimmed of slashes; an empty
    /// result (such as "/") matches all. Otherwise a path matches itself or anything below it:
    /// "docs/" matches "docs" and "docs/a.txt" but not "docs2/a.txt".
    /// </summary>
    internal static bool Included(string rel, IReadOnlyList<string>? inc)
        => inc is null || inc.Count == 0
           || inc.Any(p => { var pp = p.Trim('/'); return pp.Length == 0 || rel == pp || rel.StartsWith(pp + "/", StringComparison.Ordinal); });

    /// <summary>Bir yedeği yerel klasöre geri yükler. Her dosya önce geçici bir adla yazılır,
    /// SHA-256 sağlaması tutarsa asıl adına taşınır; kök dışına çıkan yollar atlanır.</summary>
    public async Task<RestoreResult> RestoreAsync(string snapshotId, string localDir, RestoreOptions opt,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Non-strict load: unreadable index files are skipped, so a file needing their blobs fails
        // on its own in the loop below instead of stopping the restore.
        await LoadIndexAsync(ct, force: false, strict: false).ConfigureAwait(false);
        var s = await FindSnapshotAsync(snapshotId, ct).ConfigureAwait(false);
        // Only when the newest backup is requested: the time this machine last saw a newest backup
        // is compared with the one found, with one second of tolerance, and a mismatch is logged
        // as a warning.
        if (string.IsNullOrEmpty(snapshotId) || snapshotId == "son")
        {
            try
            {
                var newest = VaultLocalState.NewestUtc(Config.Id);
                if (newest > s.TimeUtc.AddSeconds(1)) Log(LogLevel.Warn, string.Format(L10n.T("Dikkat: bu bilgisayar {0:g} tarihli daha yeni bir yedek görmüştü ama kasada görünmüyor; {1:g} tarihli yedek geri yükleniyor."), newest.ToLocalTime(), s.TimeUtc.ToLocalTime()));
            }
            catch (VaultLocalStateException err) { Log(LogLevel.Warn, err.Message); }
        }
        var tree = await LoadTreeAsync(s, ct).ConfigureAwait(false);
        // The root is made absolute because every target below is validated against it.
        string root = Path.GetFullPath(localDir);
        Directory.CreateDirectory(root);
        var r = new RestoreResult();

        // Returns null when the stored path fails PublishPaths.SafeRel or when the combined path
        // fails LocalPathSafety.Validate; stored paths use '/' and are converted to the platform
        // separator first.
        string? SafeTarget(string rel)
            => PublishPaths.SafeRel(rel)
                ? LocalPathSafety.Validate(root, Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)), out _)
                : null;

        // Unsafe directory entries are skipped silently, while unsafe file entries are counted as
        // failures just below.
        foreach (var d in tree.Dirs.Where(d => Included(d, opt.Include)))
            if (SafeTarget(d) is { } dd) Directory.CreateDirectory(dd);
        foreach (var f in tree.Files.Where(f => Included(f.Path, opt.Include)))
        {
            ct.ThrowIfCancellationRequested();
            var full = SafeTarget(f.Path);
            if (full is null) { r.Failed++; r.Errors.Add(L10n.T("Güvensiz adlı öğe atlandı:") + " " + f.Path); continue; }
            // Existing files are left alone unless Overwrite is set, and count as skipped rather
            // than failed.
            if (!opt.Overwrite && File.Exists(full)) { r.Skipped++; continue; }
            progress?.Report(string.Format(L10n.T("Geri yükleniyor: {0}"), f.Path));
            // The temporary file sits next to the target with a random 8-hex suffix, validated
            // against the root like the target; CreateNew below refuses to reuse an existing name.
            var tmp = LocalPathSafety.Validate(root, full + ".obnotra-kasa-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)),
                                              out _) ?? throw new IOException(L10n.T("Güvensiz adlı öğe atlandı:") + " " + f.Path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var fs = LocalStaging.OpenDownloadFile(tmp, FileMode.CreateNew, FileShare.None, 1 << 16))
                {
                    foreach (var id in f.Chunks)
                    {
                        // ReadBlobAsync decrypts the chunk and confirms its content matches its id
                        // before it is written.
                        var data = await ReadBlobAsync(id, ct).ConfigureAwait(false);
                        sha.AppendData(data);
                        await fs.WriteAsync(data, ct).ConfigureAwait(false);
                    }
                }
                // A file whose chunks are each valid can still fail here if the list is wrong; the
                // exception is caught below, the temp file is deleted and the file counts as
                // failed.
                if (!string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), f.Sha256, StringComparison.Ordinal))
                    throw new VaultAuthException(L10n.T("Geri yüklenen dosyanın sağlaması tutmuyor."));
                // The mark is applied to the temporary file, so the file appears under its final
                // name already marked.
                Motw.Mark(tmp);
                // Overwrite is true here because this point is only reached when Overwrite is set
                // or the target did not exist.
                File.Move(tmp, full, overwrite: true);
                // The modification time is restored only when it was known at backup time; a
                // failure to set it does not fail the file.
                if (f.MtimeTicks > 0) { try { File.SetLastWriteTimeUtc(full, new DateTime(f.MtimeTicks, DateTimeKind.Utc)); } catch { } }
                r.Files++; r.Bytes += f.Size;
            }
            catch (OperationCanceledException) { try { File.Delete(tmp); } catch { } throw; }   // yarım geçici dosya bırakılmaz
            catch (Exception ex)
            {
                try { File.Delete(tmp); } catch { }
                r.Failed++; r.Errors.Add(f.Path + ": " + SessionSecretMask.MaskAll(ex.Message));
                Log(LogLevel.Error, L10n.T("Geri yüklenemedi:") + " " + f.Path + " — " + SessionSecretMask.MaskAll(ex.Message));
            }
            finally { Motw.MarkIfSafe(root, tmp); }
        }
        // The restore as a whole is logged as a warning whenever at least one file failed.
        var lvl = r.Failed > 0 ? LogLevel.Warn : LogLevel.Info;
        Log(lvl, string.Format(L10n.T("Geri yükleme bitti: {0} dosya ({1}), {2} atlandı, {3} hata."), r.Files, Format.Size(r.Bytes), r.Skipped, r.Failed));
        return r;
    }

    // ------------------------------------------------------------------ denetim

    /// <summary>Kasayı denetler: dizin ve paket listesi karşılaştırılır, her yedeğin dosya listesi
    /// okunup eksik bloklar sayılır, örnek dosyalar geri yükleme denemesiyle sağlanır; istenirse
    /// tüm paketler okunup her parça çözülür.</summary>
    public async Task<CheckResult> CheckAsync(CheckOptions opt, IProgress<string>? progress, CancellationToken ct)
    {
        // Each problem is added to the result instead of being thrown, so one run reports as many
        // issues as it can find.
        var r = new CheckResult();
        progress?.Report(L10n.T("Dizin okunuyor…"));
        // Strict load: a single unreadable index file ends the check with that one error, since
        // the checks below would rest on an incomplete index.
        try { await LoadIndexAsync(ct, force: true, strict: true).ConfigureAwait(false); }
        catch (Exception ex) when (ex is VaultAuthException or VaultFormatException or System.Text.Json.JsonException)
        { r.Errors.Add(L10n.T("Dizin okunamadı:") + " " + SessionSecretMask.MaskAll(ex.Message)); return r; }
        // Maps remote pack name to listed size; a negative size means the listing gave none, so
        // the size comparison is skipped.
        var remote = (await Store.ListFilesAsync("packs", ct).ConfigureAwait(false)).ToDictionary(e => e.Name, e => e.Size, StringComparer.Ordinal);
        foreach (var p in Packs.Values)
        {
            if (!remote.TryGetValue(p.Id, out var rsz)) r.Errors.Add(L10n.T("Paket eksik:") + " " + p.Id[..12]);
            else if (rsz >= 0 && rsz != p.Size) r.Errors.Add(string.Format(L10n.T("Paket boyutu yanlış: {0} ({1} ≠ {2})"), p.Id[..12], rsz, p.Size));
            // RepoBytes sums the sizes recorded in the index, including packs found missing.
            r.RepoBytes += p.Size;
        }
        r.Packs = Packs.Count;
        // Orphans are 64-hex pack files no index lists; they are only a warning, since an
        // interrupted backup leaves exactly these.
        int orphanPacks = remote.Keys.Count(k => IsHexName(k, 64) && !Packs.ContainsKey(k));
        if (orphanPacks > 0) r.Warnings.Add(string.Format(L10n.T("{0} paket hiçbir dizinde yok (yarım kalmış yedekten); budama temizler."), orphanPacks));
        IReadOnlyList<SnapshotDoc> snaps;
        try { snaps = await SnapshotsAsync(ct, force: true).ConfigureAwait(false); }
        catch (Exception ex) when (ex is VaultAuthException or System.Text.Json.JsonException)
        { r.Errors.Add(L10n.T("Yedek kaydı okunamadı:") + " " + SessionSecretMask.MaskAll(ex.Message)); return r; }
        r.Snapshots = snaps.Count;
        // Snapshot records that failed to decrypt or parse during the reload above are reported as
        // errors.
        foreach (var n in UnreadableSnapshots) r.Errors.Add(L10n.T("Yedek kaydı okunamadı:") + " " + n);
        foreach (var n in UnreadableIndexes) r.Errors.Add(L10n.T("Dizin dosyası okunamadı:") + " " + n[..12]);
        // Ids this machine recorded as seen but now absent from the vault are reported; only the
        // first five are listed by name.
        var missingSnaps = MissingKnownSnapshots();
        if (missingSnaps.Count > 0)
            r.Errors.Add(string.Format(L10n.T("Bu bilgisayarın daha önce gördüğü {0} yedek kasada yok: {1}"), missingSnaps.Count, string.Join(", ", missingSnaps.Take(5))));
        // Geri yükleme denemesi için örnekler: her kaynağın en yeni yedeğinden.
        var sample = new List<TreeFile>();
        // Because snaps is newest first, the first snapshot met for each source supplies that
        // source's sample files.
        var seenSources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in snaps)
        {
            progress?.Report(string.Format(L10n.T("Yedek denetleniyor: {0}"), s.Id));
            TreeDoc tree;
            try { tree = await LoadTreeAsync(s, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is VaultAuthException or VaultFormatException or System.Text.Json.JsonException)
            { r.Errors.Add(string.Format(L10n.T("Yedek {0}: dosya listesi okunamadı ({1})"), s.Id, SessionSecretMask.MaskAll(ex.Message))); continue; }
            // Counts distinct missing chunk ids per snapshot, so a chunk shared by many files is
            // reported once.
            int miss = tree.Files.SelectMany(f => f.Chunks).Where(id => !Index.ContainsKey(id)).Distinct().Count();
            if (miss > 0) r.Errors.Add(string.Format(L10n.T("Yedek {0}: {1} blok kasada yok."), s.Id, miss));
            if (seenSources.Add(s.Source)) sample.AddRange(tree.Files);   // kaynak başına en yenisi
        }
        // Only files whose chunks are all indexed are sampled, in random order; SampleFiles of 5
        // with 100 candidates tests 5, and a negative value tests none.
        foreach (var f in sample.Where(f => f.Chunks.All(Index.ContainsKey)).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).Take(Math.Max(0, opt.SampleFiles)))
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(string.Format(L10n.T("Geri yükleme denemesi: {0}"), f.Path));
            try
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The content is only hashed, never written to disk.
                foreach (var id in f.Chunks) sha.AppendData(await ReadBlobAsync(id, ct).ConfigureAwait(false));
                if (!string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), f.Sha256, StringComparison.Ordinal))
                    r.Errors.Add(L10n.T("Geri yükleme denemesi başarısız (sağlama tutmuyor):") + " " + f.Path);
            }
            catch (Exception ex) when (ex is VaultAuthException or VaultFormatException)
            { r.Errors.Add(L10n.T("Geri yükleme denemesi başarısız:") + " " + f.Path + " — " + SessionSecretMask.MaskAll(ex.Message)); }
            r.FilesTested++;
        }
        if (opt.ReadAllData)
        {
            // Tüm paketler okunur: paket sağlaması dosya adıyla, her parça kendi kimliğiyle doğrulanır.
            foreach (var p in Packs.Values.Where(p => remote.ContainsKey(p.Id)))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(string.Format(L10n.T("Paket okunuyor: {0}/{1}"), r.PacksRead + 1, Packs.Count));
                try
                {
                    // With verifyHash the SHA-256 of the downloaded bytes must equal the pack
                    // name; the read goes through the small pack cache.
                    var data = await ReadPackAsync(p.Id, ct, verifyHash: true).ConfigureAwait(false);
                    // Each blob is decrypted and decoded on its own; an offset outside the
                    // downloaded data raises ArgumentOutOfRangeException, which is caught as a
                    // damaged pack.
                    foreach (var b in p.Blobs) DecodeBlob(b.Id, data.AsSpan((int)b.Offset, b.Length), b.Raw);
                } catch (Exception ex) when (ex is VaultAuthException or VaultFormatException or ArgumentOutOfRangeException)
                { r.Errors.Add(L10n.T("Paket bozuk:") + " " + p.Id[..12] + " — " + SessionSecretMask.MaskAll(ex.Message)); }
                // PacksRead counts attempts, including damaged packs, and drives the progress
                // counter.
                r.PacksRead++;
            }
        }
        var lvl = r.Ok ? LogLevel.Info : LogLevel.Error;
        Log(lvl, r.Ok
            ? string.Format(L10n.T("Kasa denetimi temiz: {0} yedek, {1} paket ({2}), {3} dosya geri yükleme denemesinden geçti."), r.Snapshots, r.Packs, Format.Size(r.RepoBytes), r.FilesTested)
            : string.Format(L10n.T("Kasa denetiminde {0} sorun bulundu:"), r.Errors.Count) + " " + string.Join(" | ", r.Errors.Take(5)));
        return r;
    }

    // ------------------------------------------------------------------ saklama / budama

    public static List<SnapshotDoc> SelectForget(IEnumerable<SnapshotDoc> snaps, RetentionPolicy p, DateTime nowUtc)
    {
        // A policy with no rules is refused with an exception rather than run.
        if (p.IsEmpty) throw new ArgumentException(L10n.T("Saklama kuralı boş: hiçbir yedek silinmez."));
        var removeCandidates = new List<SnapshotDoc>();
        // Retention is applied per source label, compared byte for byte, so each source keeps its
        // own newest backups.
        foreach (var group in snaps.GroupBy(s => s.Source, StringComparer.Ordinal))
        {
            // Ties on time are broken by id so the order, and therefore the result, is
            // deterministic.
            var list = group.OrderByDescending(s => s.TimeUtc).ThenByDescending(s => s.Id, StringComparer.Ordinal).ToList();   // en yeniler önce
            // A group always has at least one member, so list[0] exists; the newest backup of
            // every source is kept whatever the policy says.
            var keep = new HashSet<SnapshotDoc> { list[0] }; // her kaynağın en yenisi
            // Hatasız tamamlanmış en yeni yedek de her zaman saklanır.
            var clean = list.FirstOrDefault(s => s.Stats.Failed == 0);
            if (clean is not null) keep.Add(clean);
            // Keeps the Last newest backups; a Last of zero or less keeps none by this rule.
            for (int i = 0; i < list.Count && i < p.Last; i++) keep.Add(list[i]);
            if (p.WithinDays > 0)
                foreach (var s in list.Where(s => s.TimeUtc >= nowUtc.AddDays(-p.WithinDays))) keep.Add(s);
            // Keeps the newest backup in each of the first n distinct periods that have backups,
            // periods taken in local time. Example: Daily 2 with backups on day A at 18:00 and
            // 09:00 and day B at 20:00 keeps A 18:00 and B 20:00.
            void Pick(int n, Func<DateTime, string> key)
            {
                if (n <= 0) return;
                var seen = new HashSet<string>();
                foreach (var s in list)
                {
                    // Stops once n distinct periods have been filled.
                    if (seen.Count >= n) break;
                    var k = key(s.TimeUtc.ToLocalTime());
                    if (seen.Add(k)) keep.Add(s);
                }
            }
            Pick(p.Daily, t => t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            // ISO week-year plus week number, so a week spanning the turn of the year forms a
            // single key.
            Pick(p.Weekly, t => System.Globalization.ISOWeek.GetYear(t) + "-" + System.Globalization.ISOWeek.GetWeekOfYear(t));
            Pick(p.Monthly, t => t.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
            // A backup kept by any rule stays; all the rest of the group become candidates.
            removeCandidates.AddRange(list.Where(s => !keep.Contains(s)));
        }
        return removeCandidates;
    }

    public async Task<List<SnapshotDoc>> ForgetAsync(RetentionPolicy p, bool dryRun, CancellationToken ct)
    {
        // The first pass runs without the lock so a dry run or an empty result returns without
        // touching the vault.
        var snaps = await SnapshotsAsync(ct, force: true).ConfigureAwait(false);
        var remove = SelectForget(snaps, p, DateTime.UtcNow);
        if (dryRun || remove.Count == 0) return remove;
        await AcquireLockAsync("saklama", ct).ConfigureAwait(false);
        try
        {   // kilit alındıktan sonra liste tazelenir
            // The candidates are recomputed from a list read under the lock, because the list may
            // have changed since the first pass.
            var fresh = await SnapshotsAsync(ct, force: true).ConfigureAwait(false);
            // Deletion is refused when this machine's record of seen snapshots is missing or
            // broken.
            RequireTrustedLocalState();
            // Unreadable records are absent from the fresh list, so retention could not account
            // for them; deletion stops instead.
            if (UnreadableSnapshots.Count > 0)
                throw new VaultFormatException(string.Format(L10n.T("Saklama durduruldu: {0} yedek kaydı okunamıyor. Önce kasayı denetleyin."), UnreadableSnapshots.Count));
            // Backups this machine saw before but that are now absent also stop deletion; the
            // exception carries their ids.
            var missing = MissingKnownSnapshots();
            if (missing.Count > 0)
                throw new VaultMissingSnapshotsException(missing);
            remove = SelectForget(fresh, p, DateTime.UtcNow); // taze liste üzerinden
            foreach (var s in remove)
            {
                // Each record is deleted and then forgotten locally one at a time, so an exception
                // midway leaves the local record matching what was actually removed. Only records
                // are deleted; their data stays until PruneAsync.
                await Store.DeleteAsync("snapshots/" + s.Id, ct).ConfigureAwait(false);
                VaultLocalState.Forgot(Config.Id, new[] { s.Id });
            }
            // Clears the cached snapshot list so the next SnapshotsAsync reads it again.
            _snapshots = null;
            Log(LogLevel.Info, string.Format(L10n.T("Saklama kuralı: {0} eski yedek kaydı silindi."), remove.Count));
        }
        finally { await ReleaseLockAsync().ConfigureAwait(false); }
        return remove;
    }

    public async Task<PruneResult> PruneAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var result = new PruneResult();
        await AcquireLockAsync("budama", ct).ConfigureAwait(false);
        // AutoCommit is restored in the finally below, on success and failure alike.
        AutoCommit = false;   // yeniden paketleme sırasında ara dizin dosyası yazılmasın
        try
        {
            // Strict load: blobs listed only in an unreadable index file would look unused and be
            // deleted, so any read failure stops the prune first.
            await LoadIndexAsync(ct, force: true, strict: true).ConfigureAwait(false);
            // Holds every blob id any snapshot needs: its tree blobs and all chunks of all its
            // files.
            var used = new HashSet<string>(StringComparer.Ordinal);
            var snaps = await SnapshotsAsync(ct, force: true).ConfigureAwait(false);
            // The same guards as ForgetAsync: trusted local state, no unreadable records, no
            // previously seen backups missing.
            RequireTrustedLocalState();
            if (UnreadableSnapshots.Count > 0)
                throw new VaultFormatException(string.Format(L10n.T("Budama durduruldu: {0} yedek kaydı okunamıyor. Önce kasayı denetleyin."), UnreadableSnapshots.Count));
            var missing = MissingKnownSnapshots();
            if (missing.Count > 0)
                throw new VaultMissingSnapshotsException(missing);
            foreach (var s in snaps)
            {
                progress?.Report(string.Format(L10n.T("Yedek denetleniyor: {0}"), s.Id));
                foreach (var id in s.Tree) used.Add(id);
                // A tree that cannot be read throws and aborts the prune, since its chunks would
                // otherwise count as unused.
                var t = await LoadTreeAsync(s, ct).ConfigureAwait(false);
                foreach (var f in t.Files) foreach (var id in f.Chunks) used.Add(id);
            }
            // Deleting anything while referenced blobs are already missing is refused.
            int missingNow = used.Count(id => !Index.ContainsKey(id));
            if (missingNow > 0)
                throw new VaultFormatException(string.Format(L10n.T("Budama durduruldu: {0} blok kasada yok. Önce kasayı denetleyin."), missingNow));
            // Only 64-hex names count as packs; other files in packs/ are never touched.
            var remote = (await Store.ListFilesAsync("packs", ct).ConfigureAwait(false)).Where(e => IsHexName(e.Name, 64)).ToList();
            var remoteMap = remote.ToDictionary(e => e.Name, e => e.Size, StringComparer.Ordinal);
            var toDelete = new List<string>();
            var keptPacks = new List<PackEntry>();
            foreach (var p in Packs.Values)
            {
                // A blob is live in this pack only if it is referenced and the index places it
                // here; because Index keeps the first pack listing an id, a duplicate copy in a
                // later pack counts as dead.
                var live = p.Blobs.Where(b => used.Contains(b.Id) && Index[b.Id].PackId == p.Id).ToList();
                long liveBytes = live.Sum(b => (long)b.Length);
                // A pack listed in the index but absent remotely is harmless when it holds nothing
                // live; otherwise the prune stops.
                if (!remoteMap.ContainsKey(p.Id))
                {
                    if (live.Count > 0) throw new VaultFormatException(L10n.T("Paket eksik:") + " " + p.Id[..12]);
                    continue;
                }
                // A pack with no live blob is deleted whole and its full size counted as freed.
                if (live.Count == 0) { toDelete.Add(p.Id); result.BlobsRemoved += p.Blobs.Count; result.BytesFreed += p.Size; continue; }
                // Repacks when live bytes are under three quarters of the pack. Example: a 16 MiB
                // pack with 10 MiB live (under 12 MiB) is repacked; with 13 MiB live it is kept.
                if (liveBytes < p.Size * 3 / 4)   // çoğu ölü: yeniden paketle
                {
                    progress?.Report(string.Format(L10n.T("Yeniden paketleniyor: {0}"), p.Id[..12]));
                    // The hash is verified so damaged bytes are not copied into new packs.
                    var data = await ReadPackAsync(p.Id, ct, verifyHash: true).ConfigureAwait(false);
                    // Sealed blobs are copied unchanged into new packs through the normal writer;
                    // their seal is tied to the blob id, not the pack, so they still decode after
                    // the move.
                    foreach (var b in live) await AddSealedAsync(b.Id, data[(int)b.Offset..((int)b.Offset + b.Length)], b.Raw, ct).ConfigureAwait(false);
                    toDelete.Add(p.Id);
                    result.PacksRepacked++; result.BlobsRemoved += p.Blobs.Count - live.Count; result.BytesFreed += p.Size - liveBytes;
                }
                else keptPacks.Add(new PackEntry { Id = p.Id, Size = p.Size, Blobs = live });
            }
            // Hiçbir dizinde olmayan paketler: 24 saatten eskiyse silinir, yenileri süren bir yedeğe ait olabilir.
            foreach (var e in remote.Where(e => !Packs.ContainsKey(e.Name)))
            {
                // An orphan is deleted only when its listed modification time is more than 24
                // hours old; an orphan with no time is kept.
                if (e.Modified is { } m && (m.Kind == DateTimeKind.Utc ? m : m.ToUniversalTime()) < DateTime.UtcNow.AddHours(-24))
                {
                    toDelete.Add(e.Name);
                    // A negative (unknown) size adds nothing to BytesFreed.
                    result.BytesFreed += Math.Max(0L, e.Size);
                    continue;
                }
                result.OrphansKept++;
            }
            // Nothing was deleted or repacked, so no new index is written and the existing index
            // files stay as they are.
            if (toDelete.Count == 0)
            {
                Log(LogLevel.Info, L10n.T("Budama: silinecek veri yok."));
                return result;
            }
            // Uploads the last repacked pack and waits for it, then moves all new packs into the
            // kept list for the single new index.
            await FlushPackAsync(ct).ConfigureAwait(false);
            keptPacks.AddRange(_newPacks);
            _newPacks.Clear();
            // The current index names are copied before WriteIndexDocAsync adds the new name to
            // IndexFiles.
            var oldIdx = IndexFiles.ToList();
            // One index file replaces every old one, listing the kept packs with their live blobs
            // and the new repacked packs.
            var newIndex = await WriteIndexDocAsync(new IndexDoc { Packs = keptPacks }, ct).ConfigureAwait(false);
            foreach (var n in oldIdx.Where(n => n != newIndex))
                await Store.DeleteAsync("index/" + n, ct).ConfigureAwait(false);
            // Paketler silinmeden önce dizin klasöründe yalnız yeni dizin dosyası kalmış olmalı.
            {
                // Only 32-hex names count as index files; exactly the new one must remain,
                // otherwise another writer is assumed and nothing is deleted.
                var fin = await Store.ListFilesAsync("index", ct).ConfigureAwait(false);
                var stray = fin.Select(f => f.Name).Where(n => IsHexName(n, 32)).ToList();
                if (stray.Count != 1 || stray[0] != newIndex)
                    throw new VaultBusyException(L10n.T("Budama durduruldu: dizin klasöründe beklenmeyen değişiklik var (aynı anda başka bir işlem?). Paket silinmedi; daha sonra yeniden deneyin."));
            }
            // Packs are deleted only after the new index is the only index, so an interruption
            // here leaves extra packs rather than index entries pointing at deleted data.
            foreach (var n in toDelete)
            {
                progress?.Report(string.Format(L10n.T("Siliniyor: {0}"), n[..12]));
                await Store.DeleteAsync("packs/" + n, ct).ConfigureAwait(false);
                result.PacksDeleted++;
            }
            // Rebuilds Index and Packs from the single new index file.
            await LoadIndexAsync(ct, force: true, strict: true).ConfigureAwait(false);
            Log(LogLevel.Info, string.Format(L10n.T("Budama: {0} paket silindi, {1} yeniden paketlendi, {2} boşaldı."), result.PacksDeleted, result.PacksRepacked, Format.Size(result.BytesFreed)));
            return result;
        }
        catch
        {
            // Same cleanup as a failed backup: unsent repack data is dropped and the index will be
            // reloaded on next use.
            try { await ResetWriterAsync().ConfigureAwait(false); } catch { }
            _indexLoaded = false;
            throw;
        }
        finally
        {
            // Restored before the lock is released so later operations on this instance commit
            // their index files again.
            AutoCommit = true;
            await ReleaseLockAsync().ConfigureAwait(false);
        }
    }
}
