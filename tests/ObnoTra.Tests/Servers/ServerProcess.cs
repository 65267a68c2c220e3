using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObnoTra.Tests.Servers;

/// <summary>A real local server process for a test: started on 127.0.0.1, killed on Dispose.</summary>
public sealed class ServerProcess : IDisposable
{
    private readonly Process _p;
    private readonly System.Text.StringBuilder _out = new();
    public int Port { get; }

    private ServerProcess(Process p, int port) { _p = p; Port = port; }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>Starts FILE ARGS and waits until PORT accepts connections.</summary>
    public static ServerProcess Start(string file, IEnumerable<string> args, int port,
        IDictionary<string, string>? env = null, string? workDir = null)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = workDir ?? Path.GetTempPath(),
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        var p = Process.Start(psi) ?? throw new InvalidOperationException("cannot start " + file);
        var s = new ServerProcess(p, port);
        p.OutputDataReceived += (_, e) => { lock (s._out) s._out.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (s._out) s._out.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            if (p.HasExited) break;
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return s; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        s.Dispose();
        throw new InvalidOperationException($"{file} did not start on port {port}: {s.Output}");
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    public void Dispose()
    {
        try { if (!_p.HasExited) { _p.Kill(true); _p.WaitForExit(5000); } } catch { }
        _p.Dispose();
    }

    /// <summary>A fresh temp folder.</summary>
    public static string TempDir(string prefix)
    {
        var d = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }
}
