/*
 * Holds one open remote session: the site, the password kept in a SecretBox, and a
 * ReconnectingClient wrapped around a factory-built client, which is exposed as Client. It also
 * keeps the current remote path and a cancellation source. The navigation cache comes from
 * NavCacheRegistry and is cleared whenever the reconnector reconnects.
 */
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Açık bir uzak oturum: site, yeniden bağlanan istemci, gezinti önbelleği ve iptal kaynağı.</summary>
public sealed class Session : IAsyncDisposable
{
    private readonly SecretBox _password;

    public Site Site { get; }
    /// <summary>
    /// Each read calls Reveal, so callers receive a plain string.
    /// </summary>
    public string Password => _password.Reveal();
    public IRemoteClient Client { get; }
    public string? LocalPathMemory { get; set; }
    public ReconnectingClient Reconnector { get; }
    public string CurrentPath { get; set; } = "/";
    public CancellationTokenSource Cts { get; } = new();

    public Session(Site site, string password)
    {
        Site = site;
        _password = new SecretBox(password);
        // Enabled takes the AutoReconnect setting as it stands when the session is created.
        Reconnector = new ReconnectingClient(RemoteClientFactory.Create(site, password)) { Enabled = App.Settings.AutoReconnect };
        Client = Reconnector;
        NavCache = NavCacheRegistry.ForSession(site, SiteOptions.Effective(site, App.Settings).NavCache);
        // Yeniden bağlanınca önbellekteki listeler bayatlamış olabilir.
        Reconnector.Reconnected += () => NavCache?.Clear();
    }

    public RemoteDirCache NavCache { get; }

    public string DisplayName => !string.IsNullOrWhiteSpace(Site.Name) ? Site.Name : Site.Host;

    public async ValueTask DisposeAsync()
    {
        // Cancel is guarded so that an exception from a cancellation callback cannot stop the rest
        // of the cleanup, which releases the cache and then disposes the client, secret and token
        // source in that order.
        try { Cts.Cancel(); } catch { }
        NavCacheRegistry.Release(NavCache);
        await Client.DisposeAsync();
        _password.Dispose();
        Cts.Dispose();
    }
}
