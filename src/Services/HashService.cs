/*
 * Computes lowercase hex digests of local files, streams and byte arrays, turns HTML into an inert
 * preview, and formats byte sizes using the user's size format. Md5File, Sha256File and Compute
 * all read through Open, while the path-based ComputeAsync opens its own asynchronous stream and
 * hands it to the stream-based overload. The hashing methods that catch errors turn them into
 * null, except cancellation, which ComputeAsync rethrows. Sandbox runs a fixed chain of regex
 * rewrites and then prefixes a Content-Security-Policy meta tag.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace ObnoTra.Services;

public static class Format
{
    /// <summary>
    /// When App.Settings is null, sizes fall back to SizeFormat.Adaptive.
    /// </summary>
    public static string Size(long bytes) => Display.Size(bytes, App.Settings?.SizeFormat ?? SizeFormat.Adaptive);
}

/// <summary>MD5 / SHA-256 yerel dosya özeti.</summary>
public static class HashService
{
    /// <summary>
    /// Exceptions from opening or reading propagate to the caller here; Compute is the variant that
    /// turns them into null.
    /// </summary>
    public static string? Md5File(string path)
    {
        using var fs = Open(path);
        using var md5 = System.Security.Cryptography.MD5.Create();
        // MD5 yields 16 bytes, which become 32 hex characters lowercased by ToLowerInvariant.
        return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
    }

    public static string? Sha256File(string path)
    {
        using var fs = Open(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // SHA-256 yields 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// The 1 MiB buffer and SequentialScan suit one forward pass over the file, and FileShare.Read
    /// lets other readers open the file while it is being hashed.
    /// </summary>
    internal static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);

    /// <summary>Bayt dizisinden SHA-256.</summary>
    public static string? Sha256Bytes(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Desteklenen: MD5, SHA1, SHA256, SHA512. Bilinmeyen algoritmada null döner.
    /// </summary>
    public static string? Compute(string path, string algorithm)
    {
        // The try also covers opening the file, so a missing file or denied access returns null
        // instead of throwing.
        try
        {
            using var fs = Open(path);
            using System.Security.Cryptography.HashAlgorithm? h = algorithm.ToUpperInvariant() switch
            {
                "MD5" => System.Security.Cryptography.MD5.Create(),
                "SHA1" or "SHA-1" => System.Security.Cryptography.SHA1.Create(),
                "SHA256" or "SHA-256" => System.Security.Cryptography.SHA256.Create(),
                "SHA512" or "SHA-512" => System.Security.Cryptography.SHA512.Create(),
                "CRC32" => null,
                _ => null
            };
            // "CRC32" and unknown names both arrive here as null; the already opened stream is
            // still disposed by its using declaration.
            if (h == null) return null;
            return Convert.ToHexString(h.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>
    /// Dosya özetini arka planda ve parça parça okur.
    /// Her okuma döngüsünde iptal denetlenir; iptal edilince <see cref="OperationCanceledException"/> fırlatılır.
    /// </summary>
    /// <param name="path">Yerel dosya yolu</param>
    /// <param name="algorithm">"MD5", "SHA1", "SHA256", "SHA512"</param>
    /// <param name="ct">İptal belirteci</param>
    public static async System.Threading.Tasks.Task<string?> ComputeAsync(
        string path, string algorithm, System.Threading.CancellationToken ct)
    {
        // Cancellation is rethrown so callers can tell it apart from a failure; any other error
        // becomes null.
        try
        {
            // FileOptions.Asynchronous makes the ReadAsync calls in the stream overload true
            // asynchronous I/O.
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The default 64 KB read buffer applies here, smaller than the stream's own 1 MiB
            // buffer.
            return await ComputeAsync(fs, algorithm, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Stream üzerinden ASENKRON özet — yerel dosya veya uzak FTP stream'inde aynı şekilde kullanılabilir.
    /// Her ~64 KB okunmada `ct.ThrowIfCancellationRequested()` — kullanıcı iptal edince <see cref="OperationCanceledException"/>.
    /// Hata olursa <b>null</b>.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string?> ComputeAsync(
        Stream stream, string algorithm, System.Threading.CancellationToken ct, int bufferSize = 64 * 1024)
    {
        try
        {
            // Names are matched after uppercasing, so "sha-256" becomes "SHA-256" and selects
            // SHA256; anything else gets the default value, whose Name is null.
            System.Security.Cryptography.HashAlgorithmName algoName = algorithm.ToUpperInvariant() switch
            {
                "MD5" => System.Security.Cryptography.HashAlgorithmName.MD5,
                "SHA1" or "SHA-1" => System.Security.Cryptography.HashAlgorithmName.SHA1,
                "SHA256" or "SHA-256" => System.Security.Cryptography.HashAlgorithmName.SHA256,
                "SHA512" or "SHA-512" => System.Security.Cryptography.HashAlgorithmName.SHA512,
                _ => default,
            };
            // Rejecting the name before any read leaves the stream untouched for unknown
            // algorithms.
            if (string.IsNullOrEmpty(algoName.Name)) return null;
            using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(algoName);
            var buffer = new byte[bufferSize];
            while (true)
            {
                // Checking before each read makes an already-cancelled token throw before any I/O;
                // the token also goes to ReadAsync so a pending read can stop.
                ct.ThrowIfCancellationRequested();
                int n = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                // A read of zero bytes marks the end of the stream.
                if (n == 0) break;
                // Only the first n bytes are appended, because a short read leaves stale data from
                // the previous round in the rest of the buffer.
                hasher.AppendData(buffer, 0, n);
            }
            // GetHashAndReset finishes the digest; it is then hex-encoded and lowercased like the
            // other methods.
            return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

}

/// <summary>HTML dosyalarını önizleme için güvenli hâle getirir:
/// script, on* olayları, javascript: bağlantıları, srcdoc ve http-equiv etkisiz kılınır, CSP meta etiketi eklenir.</summary>
public static class HtmlPreview
{
    /// <summary>Belgenin kendi http-equiv meta etiketleri etkisiz kılınır.</summary>
    private static readonly System.Text.RegularExpressions.Regex HttpEquiv =
        new(@"http-equiv\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2));

    /// <summary>
    /// The word boundary after "script" matches "&lt;script&gt;" and "&lt; SCRIPT src=…" but not
    /// "&lt;scripts".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ScriptTag =
        new(@"<\s*script\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex ScriptEnd =
        new(@"<\s*/\s*script\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind limits matches to attribute positions inside a tag after whitespace or a
    /// slash, so &lt;a onclick=…&gt; becomes &lt;a data-disabled-onclick=…&gt; while "online=" in
    /// plain text stays.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OnAttr =
        new(@"(?<=<[^>]*[\s/])on[a-z]+\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    /// <summary>
    /// Group 2 keeps the optional quote, so href="javascript:go()" becomes href="disabled:go()";
    /// any spaces around = and before the scheme are dropped.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex JsHref =
        new(@"(href|src|action)\s*=\s*([""']?)\s*javascript:", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));

    /// <summary>Etiket içindeki <c>srcdoc=</c> öznitelikleri (ör. <c>&lt;iframe srcdoc=...&gt;</c>) etkisiz kılınır.</summary>
    private static readonly System.Text.RegularExpressions.Regex SrcDoc =
        new(@"(?<=<[^>]*[\s/])srcdoc\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));

    /// <summary>Önizlemeye eklenen içerik güvenliği politikası: script yok, dış kaynak yok;
    /// yalnız <c>data:</c>/<c>blob:</c> görseller ve satır içi stiller.</summary>
    public const string Csp =
        "default-src 'none'; img-src data: blob:; style-src 'unsafe-inline' data:; font-src data:; "
        + "media-src data:; form-action 'none'; base-uri 'none'; navigate-to 'none'";

    /// <summary>HTML'i önizlemeye hazırlar: script/on*/javascript:/srcdoc/http-equiv etkisiz kılınır ve CSP META eklenir.</summary>
    public static string Sandbox(string html)
    {
        // Csp uses only single quotes, so it fits inside this double-quoted content attribute.
        string meta =
            $"<meta http-equiv=\"Content-Security-Policy\" content=\"{Csp}\">";
        string clean;
        // Her regex'in 2 sn zaman aşımı var.
        try
        {
            // Renaming to an unknown element keeps the script text in the markup but the browser
            // no longer runs it.
            clean = ScriptTag.Replace(html, "<x-script-disabled");
            clean = ScriptEnd.Replace(clean, "</x-script-disabled>");
            clean = OnAttr.Replace(clean, m => "data-disabled-" + m.Value);
            clean = SrcDoc.Replace(clean, m => "data-disabled-" + m.Value);
            clean = JsHref.Replace(clean, m => m.Groups[1].Value + "=" + m.Groups[2].Value + "disabled:");
            // This runs before the meta tag is added, so only the document's own http-equiv
            // attributes are renamed and the injected CSP keeps working.
            clean = HttpEquiv.Replace(clean, "data-disabled-http-equiv=");
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Çok büyük/patolojik HTML — riskli regex işlemini atla; sadece metni göster
            clean = $"<pre>{System.Net.WebUtility.HtmlEncode(html)}</pre>";
        }
        // The meta is placed right after the doctype, ahead of all document content.
        return $"<!DOCTYPE html>{meta}{clean}";
    }
}
