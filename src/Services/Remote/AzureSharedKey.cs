using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTra.Services.Remote;

// Azure Storage "SharedKey" signer for Blob requests (service version 2015-02-21 and later).
public static class AzureSharedKey
{
    public static void Sign(HttpRequestMessage req, string account, string base64Key)
    {
        byte[] key;
        try { key = Convert.FromBase64String(base64Key.Trim()); }
        catch (FormatException) { throw new UnauthorizedAccessException(L10n.T("Azure hesap anahtarı geçersiz: Base64 değil.")); }

        var uri = req.RequestUri!;
        var content = req.Content?.Headers;
        string H(string name) =>
            content != null && content.TryGetValues(name, out var c) ? string.Join(",", c)
            : req.Headers.TryGetValues(name, out var v) ? string.Join(",", v) : "";
        // Content-Length is computed by the content, so it may not be among its headers yet; 0 signs as empty.
        long length = content?.ContentLength ?? 0;

        var sts = new StringBuilder(req.Method.Method).Append('\n');
        sts.Append(H("Content-Encoding")).Append('\n')
           .Append(H("Content-Language")).Append('\n')
           .Append(length > 0 ? length.ToString(CultureInfo.InvariantCulture) : "").Append('\n')
           .Append(H("Content-MD5")).Append('\n')
           .Append(H("Content-Type")).Append('\n');
        // Date stays empty: x-ms-date, signed below among the x-ms- headers, carries the time.
        sts.Append('\n');
        foreach (var h in new[] { "If-Modified-Since", "If-Match", "If-None-Match", "If-Unmodified-Since", "Range" })
            sts.Append(H(h)).Append('\n');

        // Canonicalized headers: every x-ms- header, lower-cased, in ordinal order.
        foreach (var h in req.Headers
                     .Where(h => h.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
                     .Select(h => (Name: h.Key.ToLowerInvariant(), Value: string.Join(",", h.Value).Trim()))
                     .OrderBy(h => h.Name, StringComparer.Ordinal))
            sts.Append(h.Name).Append(':').Append(h.Value).Append('\n');

        // Canonicalized resource: /account plus the path as sent (path-style addresses carry the
        // account again), then each query parameter decoded, names lower-cased and sorted, values
        // sorted and comma-joined.
        sts.Append('/').Append(account).Append(uri.AbsolutePath);
        var query = uri.Query.TrimStart('?');
        if (query.Length > 0)
            foreach (var g in query.Split('&')
                         .Select(p => p.Split('=', 2))
                         .GroupBy(p => Uri.UnescapeDataString(p[0]).ToLowerInvariant())
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
                sts.Append('\n').Append(g.Key).Append(':')
                   .Append(string.Join(",", g.Select(p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "").Order(StringComparer.Ordinal)));

        var sig = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(sts.ToString())));
        req.Headers.TryAddWithoutValidation("Authorization", $"SharedKey {account}:{sig}");
    }
}
