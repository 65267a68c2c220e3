/*
 * Reads remote files. RequireRange checks that a partial HTTP response really starts at the
 * requested offset. AllBytesAsync reads a whole file up to a byte limit. FTP clients read through
 * ReadAllBytesAsync, routed via ReadInnerAsync when the given client is a ReconnectingClient.
 * Other clients are streamed in 80 KB chunks.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace ObnoTra.Services.Remote;

/// Uzak dosya okuma yardımcıları.
public static class RemoteRead
{
    /// <summary>
    /// Downloads through the client's own GetFileSizeAsync and OpenReadAsync, as the HTTP-based
    /// clients do. The size is -1 for a folder or a missing item: resume then never appends and
    /// the final size check is skipped. Only a partial local copy (0 &lt; length &lt; size) is
    /// continued; an empty, complete or larger one is rewritten from zero. A stream that ends
    /// early is an error, never a finished file.
    /// </summary>
    internal static async Task DownloadByRangeAsync(IRemoteClient c, string service, string remotePath, string localPath,
        IProgress<TransferProgress>? progress, CancellationToken ct, bool resume)
    {
        long total = await c.GetFileSizeAsync(remotePath, ct).ConfigureAwait(false);
        long have = 0;
        var mode = FileMode.Create;
        if (resume && File.Exists(localPath))
        {
            have = new FileInfo(localPath).Length;
            if (have > 0 && have < total) mode = FileMode.Append;
            else have = 0;
        }
        await using var src = await c.OpenReadAsync(remotePath, have, ct).ConfigureAwait(false);
        await using var dst = LocalStaging.OpenDownloadFile(localPath, mode, FileShare.None, 65536, true);
        var buf = new byte[64 * 1024];
        long done = have;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            done += n;
            progress?.Report(new TransferProgress { Transferred = done, Total = total,
                BytesPerSecond = done / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
        }
        if (total >= 0 && done != total)
            throw new IOException($"{service} download size mismatch: expected {total}, received {done}");
    }

    /// HTTP Range yanıtını denetle: 206 ise Content-Range istenen başlangıçla ve gövde
    /// uzunluğuyla uyuşmalıdır; 200 yalnız baştan okumada kabul edilir. Aksi halde IOException.
    internal static void RequireRange(HttpResponseMessage response, long offset)
    {
        // For example, offset 1000 with "bytes 1000-1999/5000" and Content-Length 1000 is
        // accepted. A different start, an end at or past the total, or a mismatched body length
        // falls through.
        if (response.StatusCode == HttpStatusCode.PartialContent
            && response.Content.Headers.ContentRange is { From: { } from, To: { } to } ct0
            && string.Equals(ct0.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
            && from == offset && to >= offset && (ct0.Length is not { } total || to is var _ && to < total)
            && (response.Content.Headers.ContentLength is not { } body || body == to - offset + 1))
        {
            return;
        }
        // A 200 response carries the whole file, which is usable only when reading from the start.
        if (offset == 0 && response.StatusCode == HttpStatusCode.OK) return;
        throw new IOException(string.Format(
            L10n.T("Geçersiz Range yanıtı: istenen başlangıç {0}, gelen {1} ({2})."),
            offset, response.Content.Headers.ContentRange?.From?.ToString() ?? L10n.T("yok"), (int)response.StatusCode));
    }

    /// İstemci zincirindeki sarmalayıcıları çözüp en içteki istemciyi döndürür.
    public static IRemoteClient Unwrap(IRemoteClient c) => RemoteClientChain.Unwrap(c);

    public static async Task<byte[]?> AllBytesAsync(IRemoteClient c, string path, long limit, CancellationToken ct)
    {
        // The reconnecting path is taken only when c itself is the ReconnectingClient; other
        // wrappers reach the direct FTP read below.
        if (c is ReconnectingClient rc && Unwrap(rc) is FtpRemoteClient)
            return await rc.ReadInnerAsync((inner, t) => ((FtpRemoteClient)Unwrap(inner)).ReadAllBytesAsync(path, limit, t), ct)
                .ConfigureAwait(false);
        if (Unwrap(c) is FtpRemoteClient raw) return await raw.ReadAllBytesAsync(path, limit, ct).ConfigureAwait(false);
        await using var s = await c.OpenReadAsync(path, 0, ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[81920]; int n;
        // Null is returned as soon as the buffered length exceeds limit, so a file of exactly
        // limit bytes is still returned.
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        { ms.Write(buf, 0, n); if (ms.Length > limit) return null; }
        return ms.ToArray();
    }
}
