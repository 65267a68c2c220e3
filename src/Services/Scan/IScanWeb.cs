namespace ObnoTra.Services.Scan;

public interface IScanWeb
{
    /// <summary>
    /// Null when the request failed (no network, error status), so the caller skips that check.
    /// </summary>
    Task<string?> GetStringAsync(string url, CancellationToken ct);
    /// <summary>
    /// Returns the HTTP status code of a HEAD request as an int.
    /// </summary>
    Task<int> HeadStatusAsync(string url, CancellationToken ct);
}
