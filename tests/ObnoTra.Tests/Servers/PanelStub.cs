using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObnoTra.Tests.Servers;

/// <summary>
/// The hosting-panel stand-in (stubs/panels/server.py) on 127.0.0.1 with a temp root: the
/// DirectAdmin, cPanel/WHM, Plesk and Hestia APIs on <see cref="Port"/> and, on
/// <see cref="FtpPort"/>, an explicit-TLS FTP server for the accounts those APIs create. Its
/// logins are the ones stubs/panels/common.py seeds.
/// </summary>
public sealed class PanelStub : IDisposable
{
    public string Root { get; } = ServerProcess.TempDir("obnotra-panels-");
    public int Port => _server.Port;
    public int FtpPort { get; } = ServerProcess.FreePort();
    private readonly ServerProcess _server;

    public PanelStub()
    {
        using var rsa = RSA.Create(2048);
        var cert = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        var certPath = Path.Combine(Root, "cert.pem");
        var keyPath = Path.Combine(Root, "key.pem");
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
        var script = Path.Combine(AppContext.BaseDirectory, "Stubs", "panels", "server.py");
        var port = ServerProcess.FreePort();
        _server = ServerProcess.Start("/usr/bin/python3",
            [script, port.ToString(), Path.Combine(Root, "data"), "--ftp-port", FtpPort.ToString(), "--tls", certPath, keyPath], port);
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}
