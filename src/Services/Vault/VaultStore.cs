/*
 * Reads and writes vault files under a remote root directory through an IRemoteClient. Every
 * relative path passes through P, which joins it onto the normalized root. Writes first ensure the
 * parent directories exist, then put the bytes in a local temp file and upload it in binary mode;
 * WriteAtomicAsync writes to a sibling name and renames it over the target. MkdirsAsync keeps a
 * per-instance cache of directories it has already handled, so later writes skip those remote
 * calls.
 */
using ObnoTra.Services.Remote;
using System.Security.Cryptography;

namespace ObnoTra.Services.Vault;

/// <summary>
/// Kasa klasörü üzerinde veri deposu: okuma/yazma (atomik), liste, sil,
/// dizin temini. Göreli yollar <paramref name="root"/> altına birleştirilir.
/// </summary>
internal sealed class VaultStore(IRemoteClient c, string root)
{
    public IRemoteClient Client { get; } = c;
    public string Root { get; } = Publish.PublishPaths.Norm(root);
    public string P(string rel) => RemotePath.Combine(Root, rel);

    /// <summary>
    /// A null result from AllBytesAsync is turned into a VaultFormatException that names the
    /// relative path.
    /// </summary>
    public async Task<byte[]> ReadAsync(string rel, long limit, CancellationToken ct) =>
        await RemoteRead.AllBytesAsync(Client, P(rel), limit, ct).ConfigureAwait(false)
        ?? throw new VaultFormatException(string.Format(L10n.T("Kasa dosyası beklenenden büyük: {0}"), rel));

    /// <summary>Dosyanın [offset, offset+length) aralığını oku — yalnız aralık kadar
    /// veri iner. FTP'de <c>null</c> döner (çağıran tüm dosyaya düşer);
    /// okunamaz/aralık dosyanın ötesindeyse de <c>null</c>.</summary>
    public async Task<byte[]?> ReadRangeAsync(string rel, long offset, int length, CancellationToken ct)
    {
        if (Remote.RemoteRead.Unwrap(Client) is Remote.FtpRemoteClient || length <= 0)
            return null;
        try
        {
            await using var s = await Client.OpenReadAsync(P(rel), offset, ct).ConfigureAwait(false);
            var buf = new byte[length];
            int got = 0;
            // A single stream read may return fewer bytes than asked, so it keeps reading until
            // the buffer is full or the stream ends.
            while (got < length)
            {
                int n = await s.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
                if (n <= 0) break;
                got += n;
            }
            // A short read means the file ended before the range did: with length 100 and only 60
            // bytes left after offset, got is 60 and null is returned.
            return got == length ? buf : null;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>Kasa içi göreli yolda dosya var mı (kasa üyelik sezgisi).</summary>
    public async Task<bool> ExistsAsync(string rel, CancellationToken ct)
    {
        // Any failure other than cancellation is reported as false rather than thrown.
        try { return await Client.FileExistsAsync(P(rel), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { return false; } // erişilemez → yok say
    }

    public Task WriteAsync(string rel, byte[] data, CancellationToken ct) =>
        WriteAsync(rel, (ReadOnlyMemory<byte>)data.AsMemory(), ct);

    public async Task WriteAsync(string rel, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        string remote = P(rel);
        string remoteDir = RemotePath.Parent(remote);
        await MkdirsAsync(remoteDir, ct).ConfigureAwait(false);
        // The temp name uses the first 12 hex characters of a fresh GUID; FileMode.CreateNew makes
        // a clash fail instead of overwriting another file.
        string temp = Path.Combine(Path.GetTempPath(), "obnotra-kasa-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            // The inner using closes the stream before the upload starts, so all bytes are flushed
            // to disk first.
            await using (var wfs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
                await wfs.WriteAsync(data, ct).ConfigureAwait(false);
            // Vault files are sealed bytes, even those named .json: FTP must not send them as text.
            using (FtpRemoteClient.ForceBinary(Client))
                await RemoteWriteLocks.UploadLockedAsync(Client, temp, remote, null, ct).ConfigureAwait(false);
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>Atomik yaz: hedefe yalnız tam deneme VAR olur (çökmede dosya bozulmaz).</summary>
    public async Task WriteAtomicAsync(string rel, byte[] data, CancellationToken ct)
    {
        // The temporary name sits next to the target, so the rename stays within one directory;
        // the random 8-hex-character suffix keeps concurrent writers apart.
        string tmp = rel + ".tmp-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        await WriteAsync(tmp, data, ct).ConfigureAwait(false);
        await Client.RenameAsync(P(tmp), P(rel), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Directories and links are filtered out, so only plain files are returned.
    /// </summary>
    public async Task<List<RemoteEntry>> ListFilesAsync(string relDir, CancellationToken ct)
        => [.. (await Client.ListAsync(P(relDir), ct).ConfigureAwait(false)).Where(e => !e.IsDirectory && !e.IsLink)];

    public Task DeleteAsync(string rel, CancellationToken ct) => Client.DeleteFileAsync(P(rel), ct);

    /// <summary>
    /// Ordinal comparison treats paths as case-sensitive. Entries live as long as this instance.
    /// </summary>
    private readonly HashSet<string> _madeDirs = new(StringComparer.Ordinal);

    public async Task MkdirsAsync(string path, CancellationToken ct)
    {
        path = Publish.PublishPaths.Norm(path);
        if (path == "/" || _madeDirs.Contains(path)) return;
        string cur = "";
        // For "/a/b" it tries "/a" and then "/a/b", so every ancestor is created in order.
        foreach (string seg in path.Trim('/').Split('/'))
        {
            cur += "/" + seg;
            if (_madeDirs.Contains(cur)) continue;
            try { await Client.CreateDirectoryAsync(cur, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { /* zaten varsa yoksay */ }
            // The path is cached even when creation threw, so it is not retried later.
            _madeDirs.Add(cur);
        }
    }
}
