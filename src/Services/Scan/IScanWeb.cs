namespace ObnoTra.Services.Scan;

public interface IScanWeb
{
    Task<string> GetStringAsync(string url, CancellationToken ct);
    /// <summary>
    /// Returns the HTTP status code of a HEAD request as an int.
    /// </summary>
    Task<int> HeadStatusAsync(string url, CancellationToken ct);
}
