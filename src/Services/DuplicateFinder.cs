using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Yinelenen dosya taramasının sonucu: sayaçlar, içeriği aynı dosya grupları ve
/// toplam israf edilen alan.
/// </summary>
public sealed class DuplicateResult
{
    /// <summary>
    /// Skipped covers filtered entries, links, empty files and failed hashes. Hashed counts every
    /// attempt, failures included.
    /// </summary>
    public int Scanned, Hashed, Skipped, Capped;
    /// <summary>Tarama TAMAMEN mi (okunamayan dizin ya da derinlik sınırı yok)? Hayır ise
    /// sonuç yarımdır.</summary>
    public bool Complete = true;
    public List<DuplicateGroup> Groups { get; } = new();
    public long TotalWasted => Groups.Sum(g => g.Wasted);
}

/// <summary>
/// Yinelenen dosya bulucu. ADIM 1: seçilen kök altındaki ağaç listelenir, aynı BOYUTLU
/// dosyalar aday olur. ADIM 2: adaylar içeriğe göre denetlenir — ÖNCE sunucunun kendi
/// özeti denenir, yoksa geçici tam indirme + yerel SHA-256. Hash'lenen aday sayısı
/// <see cref="MaxHashCandidates"/> ile sınırlı; sonuç israf edilen alana göre azalan.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>İçeriği denetlenen aday üst sınırı; aşılan adaylar hash'lenmeden sayılır.</summary>
    public const int MaxHashCandidates = 3000;
    private const int MaxDepth = 32;

    public static async Task<DuplicateResult> FindAsync(IRemoteClient client, string root, TransferFilter filter,
        long minSize, IProgress<string>? progress, CancellationToken ct)
    {
        var res = new DuplicateResult();
        // 1) Ağaç topla: boyut → dosya yolları.
        var bySize = new Dictionary<long, List<string>>();
        await Collect(client, RemotePath.Normalize(root), filter, bySize, res, progress, ct, 0).ConfigureAwait(false);

        // 2) Büyükten küçüğe aday boyut grupları (≥ N, ≥2 dosya).
        var candidates = bySize.Where(kv => kv.Key >= minSize && kv.Value.Count > 1)
                               .OrderByDescending(kv => kv.Key).ToList();

        // The cap counts hash attempts across all groups, failed ones included.
        int hashed = 0;
        foreach (var (size, files) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Groups run largest size first, so the cap drops the smallest files.
            if (hashed >= MaxHashCandidates) { res.Capped += files.Count; continue; }   // sınır: kalan adaylar sayılır, hash'lenmez
            // The key carries the algorithm prefix, so a server checksum and a local SHA-256 of
            // the same content never match. Case is ignored for hex digests.
            var byHash = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                ct.ThrowIfCancellationRequested();
                // The cap can be reached mid-group. The remaining files are counted as capped, and
                // those already hashed can still form a group.
                if (hashed >= MaxHashCandidates) { res.Capped++; continue; }
                progress?.Report(path);
                var hash = await HashRemote(client, path, ct).ConfigureAwait(false);
                res.Hashed++;
                hashed++;
                if (hash == null) { res.Skipped++; continue; }
                if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = new List<string>();
                list.Add(path);
            }
            // One size can yield several groups, one per matching hash.
            foreach (var g in byHash.Values.Where(v => v.Count > 1))
            {
                var d = new DuplicateGroup { Size = size };
                // Sorting keeps First the same between scans.
                d.Paths.AddRange(g.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                res.Groups.Add(d);
            }
        }
        // En çok yer israf eden gruplar önce.
        res.Groups.Sort((a, b) => b.Wasted.CompareTo(a.Wasted));
        return res;
    }

    private static async Task Collect(IRemoteClient client, string dir, TransferFilter filter, Dictionary<long, List<string>> bySize,
        DuplicateResult res, IProgress<string>? progress, CancellationToken ct, int depth)
    {
        if (depth > MaxDepth) { res.Complete = false; return; }
        progress?.Report(dir);
        IReadOnlyList<RemoteEntry> entries;
        try { entries = await client.ListAsync(dir, ct).ConfigureAwait(false); }
        catch { res.Complete = false; return; }   // okunamayan dizin — atla
        foreach (var e in entries)
        {
            ct.ThrowIfCancellationRequested();
            if (filter.Skip(e)) { res.Skipped++; continue; }
            if (e.IsLink) { res.Skipped++; continue; }   // simge bağlantı: aynı içeriği ikinci kez saydırır → atlanır
            if (e.IsDirectory) { await Collect(client, e.FullPath, filter, bySize, res, progress, ct, depth + 1).ConfigureAwait(false); continue; }
            // Sizes of zero or below are never candidates.
            if (e.Size <= 0) { res.Skipped++; continue; }   // boş/boyutsuz dosyalar aday değil
            res.Scanned++;
            if (!bySize.TryGetValue(e.Size, out var l)) bySize[e.Size] = l = new List<string>();
            l.Add(e.FullPath);
        }
    }

    /// <summary>Sunucu özeti varsa onu ("ALG:değer"); yoksa geçici indirme +
    /// yerel SHA-256 ("SHA256:...").</summary>
    private static async Task<string?> HashRemote(IRemoteClient client, string path, CancellationToken ct)
    {
        // A server checksum avoids downloading the whole file.
        var cs = await client.TryGetChecksumAsync(path, ct).ConfigureAwait(false);
        if (cs != null) return $"{cs.Value.Algorithm}:{cs.Value.Value}";
        string tmp = Path.Combine(AppPaths.DupTempDir, Guid.NewGuid().ToString("N")[..12] + ".bin");
        try
        {
            await LocalStaging.DownloadDirectAsync(client, path, tmp, null, ct, false, null, null, true).ConfigureAwait(false);
            var h = await Task.Run(() => HashService.Compute(tmp, "SHA256"), ct).ConfigureAwait(false);
            return h == null ? null : $"SHA256:{h}";
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}

/// <summary>İçeriği aynı dosya grubu: boyut + yollar (≥2).</summary>
public sealed class DuplicateGroup
{
    public long Size { get; init; }
    public List<string> Paths { get; } = new();
    /// <summary>
    /// Every copy after the first is waste, so three 10 MB copies waste 20 MB. Max keeps an empty
    /// list at zero.
    /// </summary>
    public long Wasted => Size * Math.Max(0, Paths.Count - 1); // ilk kopya dışındakiler israf
    public int Count => Paths.Count;
    public string First => Paths.Count > 0 ? Paths[0] : "";

    /// <summary>Liste sütunları için insan-okunabilir hali.</summary>
    public string SizeLabel => Format.Size(Size);
    public string WastedLabel => Format.Size(Wasted);
}
