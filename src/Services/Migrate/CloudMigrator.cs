/*
 * Copies a remote file tree from one remote client to another through a local temporary folder.
 * ListTreeAsync walks a tree into a flat map of files keyed by relative path, plus a list of
 * directories. PlanAsync lists both sides and splits the source files into Copy and Skip, and
 * RunAsync then carries out that plan. RunAsync creates directories, downloads and uploads each
 * file, checks its size and optionally its SHA-256, and finally re-lists the destination to
 * confirm every planned file is there. The set of created directories persists on the instance
 * across calls.
 */
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace ObnoTra.Services.Migrate;

/// <summary>Bir uzak ağacı başka bir uzağa taşır.</summary>
public sealed class CloudMigrator
{
    /// <summary>
    /// When both fields hold the same client instance, RunAsync turns off download prefetching.
    /// </summary>
    private readonly IRemoteClient _src, _dst;
    private readonly Action<LogLevel, string>? _log;
    /// <summary>
    /// Holds destination directories already created or attempted, for the whole life of the
    /// instance, so later runs never retry them.
    /// </summary>
    private readonly HashSet<string> _madeDirs;

    /// <summary>Ağaçta en çok bu kadar öğe — devasa bir klâsörde bellek/sonsuz iş engellenir.</summary>
    internal static int MaxTreeEntries = 2_000_000;

    public CloudMigrator(IRemoteClient source, IRemoteClient dest, Action<LogLevel, string>? log = null)
    {
        _src = source; _dst = dest; _log = log;
        _madeDirs = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// An empty relative path yields the normalised root itself; otherwise the relative path is
    /// combined onto it.
    /// </summary>
    private static string Join(string root, string rel) =>
        rel.Length == 0 ? PublishPaths.Norm(root) : RemotePath.Combine(PublishPaths.Norm(root), rel);

    /// <summary>Uzak ağacı (<c>.ciciignore</c> ile dışlananlar hariç) düz liste olarak toplar.
    /// <paramref name="rootMayBeMissing"/> kök henüz yoksa boş döner (sync/kopyala hedefi için).</summary>
    public static async Task<(Dictionary<string, MigrateItem> Files, List<string> Dirs)> ListTreeAsync(
        IRemoteClient c, string root, GalnozoIgnore? exclude, List<string> warnings,
        bool rootMayBeMissing, CancellationToken ct, IProgress<string>? progress = null)
    {
        // Keys are root-relative paths joined with "/" and compared ordinally, so "A.txt" and
        // "a.txt" are separate entries.
        Dictionary<string, MigrateItem> files = new(StringComparer.Ordinal);
        List<string> dirs = new();
        // Depth-first walk with an explicit stack instead of recursion; the empty string stands
        // for the root.
        Stack<string> stack = new();
        stack.Push("");
        // Stays true until the root has been listed; only a root failure is fatal or treated as an
        // empty tree.
        bool first = true;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string rel = stack.Pop();
            IReadOnlyList<RemoteEntry> ls;
            try { ls = await c.ListAsync(Join(root, rel), ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A missing destination root gives an empty tree, so the planner copies
                // everything.
                if (first && rootMayBeMissing) return (files, dirs);
                if (first) throw;                                   // kök listelenemiyorsa üstten bekle
                // Below the root, a listing failure becomes a masked warning and that subtree is
                // left out of the result.
                warnings.Add(string.Format(L10n.T("Listelenemedi: {0} ({1})"), Join(root, rel), SessionSecretMask.MaskAll(ex.Message)));
                continue;
            }
            first = false;
            foreach (RemoteEntry e in ls)
            {
                // Links are never followed, which also keeps the walk from looping.
                if (e.IsLink || e.Name is "." or "..") continue;
                if (RemotePath.IsUnsafeName(e.Name)) { warnings.Add(L10n.T("Güvensiz adlı öğe atlandı:") + " " + Join(root, rel) + "/" + e.Name); continue; }
                string key = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                // The filter gets the root-relative key, so its patterns apply relative to the
                // chosen root.
                if (exclude != null && exclude.IsIgnored(key, e.IsDirectory)) continue;
                if (e.IsDirectory)
                {
                    // A directory that is too deep is neither recorded nor descended into.
                    if (RemotePath.TooDeep(Join(root, key))) { warnings.Add(L10n.T("Çok derin klasör atlandı:") + " " + key); continue; }
                    dirs.Add(key); stack.Push(key);
                }
                else
                {
                    // Assigning through the indexer means a repeated name in one listing
                    // overwrites the earlier entry.
                    files[key] = new MigrateItem { Rel = key, Size = e.Size, Modified = e.Modified };
                }
            }
            // Devasa bir ağaçta tüm listeyi belleğe ve diffe taşımak yerine erkenden dur.
            if (files.Count + dirs.Count > MaxTreeEntries)
                throw new IOException(string.Format(L10n.T("Ağaç çok büyük ({0}+ öğe); daha küçük bir klasör seçin."), MaxTreeEntries));
            progress?.Report(string.Format(L10n.T("Listeleniyor: {0} dosya"), files.Count));
        }
        return (files, dirs);
    }

    /// <summary>Taşıma planı: hedefe bakılarak yalnız gerekenler.</summary>
    public async Task<MigratePlan> PlanAsync(string srcRoot, string dstRoot, MigrateOptions opt,
        CancellationToken ct, IProgress<string>? progress = null)
    {
        // Warnings from both listings collect in plan.Warnings. Only the source listing applies
        // the exclude filter, and only the destination may be missing.
        MigratePlan plan = new();
        (Dictionary<string, MigrateItem> src, List<string> dirs) = await ListTreeAsync(_src, srcRoot, opt.Exclude, plan.Warnings, false, ct, progress);
        (Dictionary<string, MigrateItem> dst, _) = await ListTreeAsync(_dst, dstRoot, null, plan.Warnings, true, ct, progress);

        // Ordinal sorting puts a parent before its children ("a" before "a/b"), so RunAsync
        // creates directories top-down.
        plan.Dirs.AddRange(dirs.OrderBy(d => d, StringComparer.Ordinal));
        List<MigrateItem> items = src.Values.OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();

        // Büyük/küçük harf duyarsız hedeflerde (Windows uzak bilgisayarı) yalnız harfi farklı
        // iki dosya aynı yere yazılır; birbirini sessizce ezmesin — ikisini de pas geç.
        if (opt.DestCaseInsensitive)
        {
            // For example "Readme.md" and "README.md" share one equivalent key, form a group of
            // two, and are both dropped.
            var clash = items.GroupBy(f => MirrorPlan.EquivalentKey(f.Rel)).Where(g => g.Count() > 1).ToList();
            foreach (var g in clash)
                plan.Warnings.Add(string.Format(L10n.T("Hedef harf duyarsız; yalnız harfi farklı dosyalar birbirini ezeceği için taşınmadı: {0}"),
                    string.Join(", ", g.Select(f => f.Rel))));
            HashSet<MigrateItem> bad = clash.SelectMany(g => g).ToHashSet();
            items = items.Where(f => !bad.Contains(f)).ToList();
            // Hedefteki eşdeğer adlar da eşleşsin ki gereksiz yere kopyalanmasın.
            Dictionary<string, MigrateItem> dstEq = new(MirrorPlan.Equivalent);
            // When several destination names are equivalent, TryAdd keeps whichever comes first in
            // enumeration.
            foreach (KeyValuePair<string, MigrateItem> kv in dst) dstEq.TryAdd(kv.Key, kv.Value);
            dst = dstEq;
        }

        foreach (MigrateItem f in items)
        {
            // A file is skipped only when sizes match and are known; a negative (unknown) size
            // always copies. Modification times are not compared.
            if (opt.SkipSameSize && dst.TryGetValue(f.Rel, out MigrateItem? d) && d.Size == f.Size && f.Size >= 0)
                plan.Skip.Add(f);
            else
                plan.Copy.Add(f);
        }
        return plan;
    }

    /// <summary>Planı yürütür; sonunda hedef ağacı yeniden listeleyip her dosyayı denetler.</summary>
    public async Task<MigrateResult> RunAsync(MigratePlan plan, string srcRoot, string dstRoot,
        MigrateOptions opt, CancellationToken ct, IProgress<string>? progress = null)
    {
        // Skipped files are counted before any work starts.
        MigrateResult res = new() { Skipped = plan.Skip.Count };
        // A copy is byte for byte: FTP's ASCII mode would change line endings, and with them the
        // sizes and hashes the checks below compare (as SafePublisher does).
        using var srcBinary = FtpRemoteClient.ForceBinary(_src);
        // Both binary-mode scopes are held until RunAsync returns.
        using var dstBinary = FtpRemoteClient.ForceBinary(_dst);
        // The root is created first, then each planned directory in sorted order.
        await MkdirsAsync(PublishPaths.Norm(dstRoot), ct);
        foreach (string d in plan.Dirs) await MkdirsAsync(Join(dstRoot, d), ct);

        // İki uzak arasında transfer yok: kaynaktan yerele iner, oradan hedefe çıkar. Hedef
        // algı/doğrulama (boyut, SHA) bu geçici kopya üzerinde.
        string tmpDir = Directory.CreateTempSubdirectory("obnotra-tasima-").FullName;
        // Kaynak ile hedef ayrı istemcilerse bir sonraki dosya, bu dosya yüklenirken önceden indirilir.
        bool pipelined = !ReferenceEquals(_src, _dst);
        Task<(MigrateItem F, string Tmp, Exception? Err)>? pending = null;
        int seq = 0;
        // Download errors come back as values instead of being thrown, so a failed prefetch is
        // charged to its own file when its turn comes. Cancellation still propagates.
        async Task<(MigrateItem, string, Exception?)> PrepAsync(MigrateItem f, int n)
        {
            // Numbered names keep the current file and the prefetched next file from sharing a
            // temp path.
            string tmp = Path.Combine(tmpDir, "f" + n.ToString(CultureInfo.InvariantCulture));
            try
            {
                await LocalStaging.DownloadDirectAsync(_src, Join(srcRoot, f.Rel), tmp, null, ct,
                    false, null, null, true).ConfigureAwait(false);
                return (f, tmp, null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return (f, tmp, ex); }
        }
        try
        {
        for (int i = 0; i < plan.Copy.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            (MigrateItem f, string tmp, Exception? err) = pending != null
                ? await pending.ConfigureAwait(false)
                : await PrepAsync(plan.Copy[i], ++seq).ConfigureAwait(false);
            // Starts the next download before this upload. For example, file 0 is fetched inline
            // and file 1 is prefetched; at i=1 the loop awaits that task.
            pending = pipelined && i + 1 < plan.Copy.Count ? PrepAsync(plan.Copy[i + 1], ++seq) : null;
            progress?.Report(string.Format(L10n.T("Taşınıyor ({0}/{1}): {2}"), i + 1, plan.Copy.Count, f.Rel));
            try
            {
                // Rethrows a stored download error into the per-file catch below.
                if (err != null) throw err;
                // The expected size comes from the downloaded copy, not from the listing.
                long size = new FileInfo(tmp).Length;
                string? sha = opt.FullVerify ? await HashFileAsync(tmp, ct).ConfigureAwait(false) : null;

                string target = Join(dstRoot, f.Rel);
                await MkdirsAsync(RemotePath.Parent(target), ct).ConfigureAwait(false);
                await RemoteWriteLocks.UploadLockedAsync(_dst, tmp, target, null, ct).ConfigureAwait(false);
                if (opt.PreserveTimes && f.Modified is DateTime m)
                {
                    // UTC times are converted to local time and other kinds pass through
                    // unchanged. Any failure is ignored.
                    try { await _dst.SetModifiedTimeAsync(target, m.Kind == DateTimeKind.Utc ? m.ToLocalTime() : m, ct).ConfigureAwait(false); }
                    catch { /* bazı dizinler zamanı değiştirmeyi desteklemez */ }
                }

                long got;
                // -1 marks an unknown size, which skips the size check.
                try { got = await _dst.GetFileSizeAsync(target, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { got = -1; }
                if (got >= 0 && got != size)
                    throw new IOException(string.Format(L10n.T("hedefte boyut tutmuyor ({0} ≠ {1})"), got, size));

                if (sha != null)
                {
                    // Doğrulama: hedefteki dosyayı geri indirip SHA-256'sını kaynağınkiyle karşılaştır.
                    File.Delete(tmp);
                    await LocalStaging.DownloadDirectAsync(_dst, target, tmp, null, ct,
                        false, null, null, true).ConfigureAwait(false);
                    string gotSha = await HashFileAsync(tmp, ct).ConfigureAwait(false);
                    if (gotSha != sha)
                        throw new IOException(L10n.T("hedefteki içerik kaynakla aynı değil (SHA-256)"));
                    res.Verified++;
                }
                res.Copied++;
                res.Bytes += size;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failure counts against this file only, and the loop goes on with the next one.
                res.Failed++;
                res.Errors.Add(f.Rel + ": " + SessionSecretMask.MaskAll(ex.Message));
                _log?.Invoke(LogLevel.Warn, L10n.T("Taşınamadı:") + " " + f.Rel + " — " + ex.Message);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
        }
        finally
        {
            // Önceden başlatılmış indirme bitsin; ardından geçici klasör silinsin.
            if (pending != null) { try { await pending.ConfigureAwait(false); } catch { } }
            try { Directory.Delete(tmpDir, true); } catch { }
        }

        // Sonuç doğrulaması: hedef ağacı yeniden listele ve her planlanan dosyanın orada olduğunu
        // denetle. (Bu yol iki uçtan da görünür; "taşındı" sonucunun dayandığı son sağlama.)
        progress?.Report(L10n.T("Hedef doğrulanıyor…"));
        // Warnings from this re-listing are collected and then discarded.
        List<string> ignored = new();
        (Dictionary<string, MigrateItem> after, _) = await ListTreeAsync(_dst, dstRoot, null, ignored, false, ct);
        // Skipped files are checked too, and failed copies show up here if they are absent.
        foreach (MigrateItem f in plan.Copy.Concat(plan.Skip))
        {
            // A size difference counts only when both sizes are known; a missing path always
            // counts.
            if (!after.TryGetValue(f.Rel, out MigrateItem? g) || (g.Size >= 0 && f.Size >= 0 && g.Size != f.Size))
                res.Mismatches.Add(f.Rel);
        }
        _log?.Invoke(res.Ok ? LogLevel.Info : LogLevel.Warn,
            string.Format(L10n.T("Taşıma bitti: {0} dosya ({1}) taşındı, {2} zaten vardı, {3} hata, {4} doğrulanamadı."),
                res.Copied, Format.Size(res.Bytes), res.Skipped, res.Failed, res.Mismatches.Count));
        return res;
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using FileStream fs = File.OpenRead(path);
        byte[] h = await SHA256.HashDataAsync(fs, ct);
        // Lowercase hex, so the two hashes are compared as plain strings.
        return Convert.ToHexStringLower(h);
    }

    private async Task MkdirsAsync(string path, CancellationToken ct)
    {
        path = PublishPaths.Norm(path);
        // The root, or a path already handled, needs no calls.
        if (path == "/" || _madeDirs.Contains(path)) return;
        string cur = "";
        // "/a/b" creates "/a" and then "/a/b". Errors other than cancellation are ignored and the
        // path is still marked as made, so a real failure shows up at upload time.
        foreach (string part in path.Trim('/').Split('/'))
        {
            cur += "/" + part;
            if (_madeDirs.Contains(cur)) continue;
            try { await _dst.CreateDirectoryAsync(cur, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* varsa sorun değil */ }
            _madeDirs.Add(cur);
        }
    }
}
