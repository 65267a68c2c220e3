using ObnoTra.Services.Remote;

namespace ObnoTra.Tests.Servers;

/// <summary>azurite-blob (npm) on 127.0.0.1 with a temp store, azurite's well-known dev account, and one container.</summary>
public sealed class AzuriteServer : IDisposable
{
    public const string Account = "devstoreaccount1";
    public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    public const string Container = "obnotra-test";
    public int Port => _server.Port;
    private readonly string _root = ServerProcess.TempDir("obnotra-azurite-");
    private readonly ServerProcess _server;

    public AzuriteServer()
    {
        var port = ServerProcess.FreePort();
        _server = ServerProcess.Start("azurite-blob",
            ["--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", _root, "--skipApiVersionCheck", "--loose"], port);
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:{port}/{Account}/{Container}?restype=container");
        req.Headers.TryAddWithoutValidation("x-ms-date", DateTime.UtcNow.ToString("R"));
        req.Headers.TryAddWithoutValidation("x-ms-version", "2021-08-06");
        AzureSharedKey.Sign(req, Account, Key);
        http.Send(req).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }
}
