/*
 * Lets the vault read a folder on a remote server as a backup source. EnumerateAsync walks the
 * tree under the normalized root depth-first in name order. It yields each directory before its
 * contents and each file with its size and UTC modification time, all keyed by a slash-separated
 * path relative to the root. OpenAsync turns such a relative path back into a remote path and
 * returns the content. The content is held in memory when the listed size is at most
 * InMemoryLimit, and otherwise goes to a temporary file that is removed when its stream closes.
 */
using System.Runtime.CompilerServices;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Vault;

/// <summary>
/// <c>IVaultSource</c>'un <b>Sunucu → Kasa</b> payı: uzak sunucudaki bir klasörü Kasa'ya kaynak olarak verir.
/// </summary>
public sealed class RemoteFolderSource : IVaultSource
{
    /// <summary>Küçük dosyalar RAM'e alınır (disk turu gerekmez). Bunun üstü geçici dizine.</summary>
    public const long InMemoryLimit = 64L * 1024 * 1024;

    public const string TempPrefix = "obnotra-kasa-";

    private readonly IRemoteClient _r;
    private readonly string _label;
    private readonly string _root;
    private readonly Publish.GalnozoIgnore? _ignore;

    public RemoteFolderSource(IRemoteClient c, string root, string label, Publish.GalnozoIgnore? exclude = null)
    {
        _r = c; _label = label;
        // The root is normalized once here, and every remote path that OpenAsync and
        // EnumerateAsync build starts from it.
        _root = Publish.PublishPaths.Norm(root);
        _ignore = exclude;
    }

    public string Label => _label;

    public async Task<Stream> OpenAsync(SourceItem item, CancellationToken ct)
    {
        var path = RemotePath.Combine(_root, item.Rel);

        // The size comes from the listing, so a 10 MiB file goes through memory and a 100 MiB file
        // goes straight to a temporary file.
        if (item.Size <= InMemoryLimit)
        {
            var b = await RemoteRead.AllBytesAsync(_r, path, InMemoryLimit, ct).ConfigureAwait(false);
            if (b != null) return new MemoryStream(b, writable: false);
            // null = sınır aşıldı. Geçici dizine baştan inilir.
        }
        return await RemoteReadToFile(item.Rel, path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Geçici dizine indir, onu gerçek bir yerel akış olarak ver.
    /// </summary>
    private async Task<FileStream> RemoteReadToFile(string rel, string remotePath, CancellationToken ct)
    {
        // Each call gets its own new subdirectory, so two open files never share a download path.
        var dir = Directory.CreateTempSubdirectory(TempPrefix).FullName;
        var path = Path.Combine(dir, "kaynak");
        try
        {
            await LocalStaging.DownloadDirectAsync(_r, remotePath, path, null, ct, false, null, null, true).ConfigureAwait(false);
        }
        catch
        {
            // Yarım bir dosya temizlenmeden kalmasın.
            try { Directory.Delete(dir, recursive: true); } catch { /* en iyi çaba */ }
            // The original exception is rethrown only after cleanup has been tried.
            throw;
        }
        // DeleteOnClose removes the downloaded file when the caller disposes the stream, and
        // FileShare.Delete allows that removal while the file is open.
        return new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 65536,
            FileOptions.DeleteOnClose | FileOptions.SequentialScan);
    }

    /// <summary>
    /// Kök klasör listelenemiyorsa <b>fırlatır</b>; alt klasörlerdeki listeleme hataları
    /// <c>warn</c> ile bildirilir ve o klasör atlanır.
    /// </summary>
    public async IAsyncEnumerable<SourceItem> EnumerateAsync(Action<string> warn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var stack = new Stack<(string Path, string Rel)>();
        stack.Push((_root, ""));
        // The first flag stays true only until the root listing succeeds, so only a root failure
        // propagates.
        var first = true;
        // The hidden-name warning is given at most once per enumeration.
        var gizliBildirildi = false;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (path, rel) = stack.Pop();

            IReadOnlyList<RemoteEntry> items;
            try
            {
                items = await _r.ListAsync(path, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                if (first) throw;
                warn(string.Format(L10n.T("Listelenemedi: {0} ({1})"), path, ex.Message));
                continue;
            }

            first = false;
            if (!gizliBildirildi && ObnoTra.Services.Remote.HiddenEntries.Unknown(items))
            {
                gizliBildirildi = true;
                warn(string.Format(L10n.T("Gizli adlar listelenemedi (sunucu '-a' bayrağını reddetti); noktalı adlı dosyalar bu yedekte olmayabilir: {0}"), path));
            }

            // Alt klasörler toplanır ve ters sırayla yığına konur; böylece ada göre sırayla gezilir.
            var dirs = new List<(string Abs, string Rel)>();
            // Entries are sorted with ordinal comparison, so the order does not depend on the
            // server's listing order.
            foreach (var it in items.OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                // Links are skipped, so the walk never follows them into other parts of the
                // server.
                if (it.IsLink || it.Name is "." or "..") continue;
                if (RemotePath.IsUnsafeName(it.Name))
                {
                    warn(L10n.T("Güvensiz adlı öğe atlandı:") + " " + RemotePath.Combine(path, it.Name));
                    continue;
                }
                // For example, rel "a" and name "b.txt" give "a/b.txt".
                var r = rel.Length == 0 ? it.Name : rel + "/" + it.Name;
                // Ignore rules are matched on the relative path, and an ignored directory is never
                // pushed, so nothing under it is listed.
                if (_ignore != null && _ignore.IsIgnored(r, it.IsDirectory)) continue;
                var abs = RemotePath.Combine(path, it.Name);
                if (it.IsDirectory)
                {
                    // A directory that is too deep is skipped with a warning, and none of its
                    // contents are visited.
                    if (RemotePath.TooDeep(abs)) { warn(L10n.T("Çok derin klasör atlandı:") + " " + abs); continue; }
                    yield return new SourceItem { Rel = r, IsDir = true };
                    dirs.Add((abs, r));
                    continue;
                }
                yield return new SourceItem
                {
                    Rel = r, Size = it.Size,
                    MtimeUtc = (it.Modified is DateTime d
                        ? (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime()) : default),
                };
            }
            // With children a and b, b is pushed first and a is popped first, so a's whole subtree
            // is visited before b.
            for (var i = dirs.Count - 1; i >= 0; i--) stack.Push((dirs[i].Abs, dirs[i].Rel));
        }
    }
}
