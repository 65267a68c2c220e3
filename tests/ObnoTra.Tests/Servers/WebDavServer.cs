namespace ObnoTra.Tests.Servers;

/// <summary>Debian's rclone serving a temp root over WebDAV (basic auth) on 127.0.0.1.</summary>
public sealed class WebDavServer : IDisposable
{
    public const string User = "davuser", Password = "dav-s3cret";
    public string Root { get; } = ServerProcess.TempDir("obnotra-dav-");
    public int Port => _server.Port;
    private readonly ServerProcess _server;
    private readonly string _conf = ServerProcess.TempDir("obnotra-davconf-");

    public WebDavServer()
    {
        var port = ServerProcess.FreePort();
        // An empty config path of its own, so no user rclone.conf is read or written.
        _server = ServerProcess.Start("rclone",
            ["serve", "webdav", Root, "--addr", $"127.0.0.1:{port}", "--user", User, "--pass", Password,
             // Tests write files straight into the root; rclone must not answer from a cached listing.
             "--dir-cache-time", "0s",
             "--config", Path.Combine(_conf, "rclone.conf")], port);
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
        try { Directory.Delete(_conf, true); } catch { }
    }
}

/// <summary>python3 -m http.server on 127.0.0.1 over a temp root: a plain web server with index pages.</summary>
public sealed class HttpIndexServer : IDisposable
{
    public string Root { get; } = ServerProcess.TempDir("obnotra-http-");
    public int Port => _server.Port;
    private readonly ServerProcess _server;

    public HttpIndexServer()
    {
        var port = ServerProcess.FreePort();
        _server = ServerProcess.Start("/usr/bin/python3",
            ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", Root], port);
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>redirect.py on 127.0.0.1: sends every request on to another address with a 307.</summary>
public sealed class RedirectServer : IDisposable
{
    public int Port => _server.Port;
    private readonly ServerProcess _server;

    public RedirectServer(string target)
    {
        var port = ServerProcess.FreePort();
        _server = ServerProcess.Start("/usr/bin/python3",
            [Path.Combine(AppContext.BaseDirectory, "Servers", "redirect.py"), port.ToString(), target], port);
    }

    public void Dispose() => _server.Dispose();
}
