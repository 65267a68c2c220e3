using System.Net;

namespace ObnoTra.Services.Scan;

/// <summary>
/// The scanner's read-only web access: GET for the wordpress.org APIs, HEAD for the site's own
/// files. A network failure gives null (GET) or 0 (HEAD), which SiteScanner reads as "could not
/// check". Redirects are not followed, so a login page behind a redirect never counts as the file.
/// </summary>
public sealed class HttpScanWeb : IScanWeb, IDisposable
{
    /// <summary>API answers are small; anything larger is not what was asked for.</summary>
    private const int MaxBody = 8 * 1024 * 1024;

    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = MaxBody };

    public HttpScanWeb() => _http.DefaultRequestHeaders.UserAgent.ParseAdd("obnoTra-scan");

    public async Task<string?> GetStringAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    public async Task<int> HeadStatusAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return (int)resp.StatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return 0; }
    }

    public void Dispose() => _http.Dispose();
}
