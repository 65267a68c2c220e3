namespace ObnoTra.Tests.Servers;

/// <summary>
/// The Dropbox/OneDrive/Box stand-in (stubs/cloud/server.py) on 127.0.0.1 with a temp root, and
/// the OBNOTRA_* variables that point the clients and their sign-in at it.
/// </summary>
public sealed class CloudStub : IDisposable
{
    public string Root { get; } = ServerProcess.TempDir("obnotra-cloud-");
    public int Port => _server.Port;
    private readonly ServerProcess _server;

    /// <summary>The registered apps, read by the stand-in and by ObnoTra alike.</summary>
    private static readonly Dictionary<string, string> Apps = new()
    {
        ["OBNOTRA_DROPBOX_APPKEY"] = "stand-in-dropbox-app",
        ["OBNOTRA_ONEDRIVE_CLIENTID"] = "stand-in-onedrive-app",
        ["OBNOTRA_BOX_CLIENTID"] = "stand-in-box-app",
        ["OBNOTRA_BOX_SECRET"] = "stand-in-box-secret",
    };

    public CloudStub() : this(null) { }

    /// <summary>A second stand-in whose access tokens lapse after the given seconds.</summary>
    public static CloudStub WithAccessTtl(int seconds) => new(seconds);

    /// <param name="accessTtl">Lifetime of the access tokens it issues, in seconds; null for each service's own.</param>
    private CloudStub(int? accessTtl)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Stubs", "cloud", "server.py");
        var port = ServerProcess.FreePort();
        var args = new List<string> { script, port.ToString(), Root };
        if (accessTtl is { } ttl) args.AddRange(["--access-ttl", ttl.ToString()]);
        _server = ServerProcess.Start("/usr/bin/python3", args, port, Apps);
    }

    /// <summary>Points this process's cloud clients at this stand-in.</summary>
    public void Apply()
    {
        var b = "http://127.0.0.1:" + Port;
        var env = new Dictionary<string, string>(Apps)
        {
            ["OBNOTRA_DROPBOX_AUTHZ"] = b + "/dropbox/www",
            ["OBNOTRA_DROPBOX_OAUTH"] = b + "/dropbox/api",
            ["OBNOTRA_DROPBOX_API"] = b + "/dropbox/api",
            ["OBNOTRA_DROPBOX_CONTENT"] = b + "/dropbox/content",
            ["OBNOTRA_ONEDRIVE_AUTHZ"] = b + "/onedrive/login/authorize",
            ["OBNOTRA_ONEDRIVE_TOKEN"] = b + "/onedrive/login/token",
            ["OBNOTRA_ONEDRIVE_API"] = b + "/onedrive/graph/v1.0",
            ["OBNOTRA_BOX_AUTHZ"] = b + "/box/account/authorize",
            ["OBNOTRA_BOX_TOKEN"] = b + "/box/api/oauth2/token",
            ["OBNOTRA_BOX_API"] = b + "/box/api/2.0",
            ["OBNOTRA_BOX_UPLOAD"] = b + "/box/upload/api/2.0",
        };
        foreach (var (k, v) in env) Environment.SetEnvironmentVariable(k, v);
    }

    /// <summary>
    /// A fresh refresh token for "dropbox", "onedrive" or "box": the authorization-code grant,
    /// with the redirect read from the authorize answer instead of a browser and a listener.
    /// </summary>
    public async Task<string> GrantAsync(string service)
    {
        var b = "http://127.0.0.1:" + Port;
        var (authorize, token, client) = service switch
        {
            "dropbox" => (b + "/dropbox/www/oauth2/authorize", b + "/dropbox/api/oauth2/token", Apps["OBNOTRA_DROPBOX_APPKEY"]),
            "onedrive" => (b + "/onedrive/login/authorize", b + "/onedrive/login/token", Apps["OBNOTRA_ONEDRIVE_CLIENTID"]),
            _ => (b + "/box/account/authorize", b + "/box/api/oauth2/token", Apps["OBNOTRA_BOX_CLIENTID"]),
        };
        const string redirect = "http://localhost:9/";
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var a = await http.GetAsync($"{authorize}?client_id={client}&response_type=code&token_access_type=offline&state=s&redirect_uri={Uri.EscapeDataString(redirect)}");
        var code = System.Web.HttpUtility.ParseQueryString(a.Headers.Location!.Query)["code"]!;
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = client, ["redirect_uri"] = redirect,
        };
        if (service == "box") form["client_secret"] = Apps["OBNOTRA_BOX_SECRET"];
        using var t = await http.PostAsync(token, new FormUrlEncodedContent(form));
        using var doc = System.Text.Json.JsonDocument.Parse(await t.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("refresh_token").GetString()!;
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}
