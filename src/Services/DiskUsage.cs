using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Uzak ağaçtan disk kullanımı TAHMİNİ: HER DİZİN LİSTELENEREK — sunucu usage estimate
/// vermez; dosya sayısı çok dizinlerde uzun sürer (iptal edilebilir, ilerleme bildirilir).
/// Toplanan: ağaç boyutu, en büyük dosyalar, uzantıya göre dağılım, dosya/dizin sayıları.
/// Filtreden geçmeyen girdiler ve simge bağlantıları atlanan olarak sayılır ama boyuta girmez.
/// </summary>
public static class DiskUsage
{
    /// <summary>
    /// Depth 0 is the root, so levels 0 to 32 are listed. A deeper folder comes back as an empty
    /// node and marks the result incomplete.
    /// </summary>
    private const int MaxDepth = 32;  // döngüsel simge bağlantısı koruması

    public static async Task<UsageResult> ScanAsync(IRemoteClient client, string root, TransferFilter filter,
        IProgress<string>? progress, CancellationToken ct)
    {
        var res = new UsageResult();
        var extMap = new Dictionary<string, (long Bytes, int Count)>(StringComparer.OrdinalIgnoreCase);
        var largest = new List<(string Path, long Size)>();
        res.Root = await Walk(client, RemotePath.Normalize(root), filter, res, extMap, largest, progress, ct, 0)
            .ConfigureAwait(false);
        // Only the 40 extensions holding the most bytes are kept.
        res.ByExtension = extMap.Select(kv => (kv.Key, kv.Value.Bytes, kv.Value.Count))
            .OrderByDescending(x => x.Item2).Take(40).ToList();
        // Tarama sırasında aday listesi sınırlı tutuldu (büyük ağaçlarda bellek) — buradan en büyük 100.
        res.LargestFiles = largest.OrderByDescending(x => x.Size).Take(100).Select(x => (x.Path, x.Size)).ToList();
        if (res.Root != null) AssignPercents(res.Root);
        return res;
    }

    private static async Task<UsageNode> Walk(IRemoteClient client, string path, TransferFilter filter, UsageResult res,
        Dictionary<string, (long Bytes, int Count)> extMap, List<(string Path, long Size)> largest,
        IProgress<string>? progress, CancellationToken ct, int depth)
    {
        var node = new UsageNode
        {
            Name = RemotePath.Name(path) == "" ? "/" : RemotePath.Name(path),
            FullPath = path,
        };
        // A folder past the limit, or one that fails to list, still returns a zero-byte node. Its
        // parent still counts it as a folder.
        if (depth > MaxDepth) { res.Complete = false; return node; }
        progress?.Report(path);
        IReadOnlyList<RemoteEntry> entries;
        try { entries = await client.ListAsync(path, ct).ConfigureAwait(false); }
        catch { res.Complete = false; return node; }   // okunamayan dizin — atla, işle
        foreach (var e in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Filtreden geçmeyen (gizli/desen/boyut aralığı/tür) girdiler HESAPLAMAYA KATILMAZ;
            // simge bağlantı her zaman dışarıda. Atlananlar sayaca yansır.
            if (filter.Skip(e)) { res.Skipped++; continue; }
            if (e.IsLink) { res.Skipped++; continue; }   // simge dizin/bağ: dizin işareti SAHTE olabilir → SAYILMAZ
            if (e.IsDirectory)
            {
                var child = await Walk(client, e.FullPath, filter, res, extMap, largest, progress, ct, depth + 1).ConfigureAwait(false);
                node.Children.Add(child);
                node.Bytes += child.Bytes;
                node.Files += child.Files;
                // The +1 counts the child folder itself, and child.Dirs already holds its
                // descendants. So root/a/b gives root Dirs = 2.
                node.Dirs += child.Dirs + 1;
            }
            else
            {
                node.Bytes += e.Size;
                node.Files++;
                string ext = ExtOf(e.Name);
                var cur = extMap.TryGetValue(ext, out var v) ? v : (0L, 0);
                extMap[ext] = (cur.Item1 + e.Size, cur.Item2 + 1);
                largest.Add((e.FullPath, e.Size));
                // Once the list passes 4000 it is cut to the 500 largest. Everything dropped is
                // smaller than all 500 kept, so the final top 100 stays exact.
                if (largest.Count > 4000)   // bellek sınırı: en büyük 500'e kırp
                {
                    largest.Sort((a, b) => b.Size.CompareTo(a.Size));
                    largest.RemoveRange(500, largest.Count - 500);
                }
            }
        }
        node.Children.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        return node;
    }

    private static string ExtOf(string name)
    {
        int i = name.LastIndexOf('.');
        // A name with no dot, only a leading dot (".htaccess") or a trailing dot has no extension.
        // "a.tar.gz" gives ".gz".
        if (i <= 0 || i == name.Length - 1) return L10n.T("(uzantısız)");
        string x = name[(i + 1)..].ToLowerInvariant();
        // Suffixes longer than 12 characters fall into the no-extension group.
        return x.Length <= 12 ? "." + x : L10n.T("(uzantısız)");
    }

    private static void AssignPercents(UsageNode node)
    {
        foreach (var c in node.Children)
        {
            // Percent is relative to the parent, not the root, and the root's own Percent is never
            // set here. A zero-byte parent gives 0 instead of dividing by zero.
            c.Percent = node.Bytes > 0 ? c.Bytes * 100.0 / node.Bytes : 0;
            AssignPercents(c);
        }
    }
}
