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
