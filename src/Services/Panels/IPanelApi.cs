/*
 * Common asynchronous contract for hosting control panel APIs: test the connection, list sites,
 * and ensure or revoke FTP accounts.
 */
namespace ObnoTra.Services.Panels;

public enum PanelApiKind { DirectAdmin, CPanel, Whm, Plesk }

public interface IPanelApi : IDisposable
{
    PanelApiKind Kind { get; }

    Task<string> TestAsync(CancellationToken ct);

    Task<List<PanelApiSite>> ListSitesAsync(CancellationToken ct);

    /// <summary>
    /// The grant is nullable, so callers must handle a null result.
    /// </summary>
    Task<PanelApiGrant?> EnsureFtpAccountAsync(PanelApiSite site, CancellationToken ct);

    Task RevokeAsync(PanelApiSite site, CancellationToken ct);
}
