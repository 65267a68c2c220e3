using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObnoTra.Tests.Servers;

public enum FtpMode { Plain, Explicit, Implicit }

/// <summary>pyftpdlib (Debian's python3-pyftpdlib) on 127.0.0.1 with a temp root; TLS with a fresh self-signed certificate.</summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "tester", Password = "s3cret-pw";
    public string Root { get; } = ServerProcess.TempDir("obnotra-ftp-");
    public int Port => _server.Port;
    /// <summary>SHA-256 of the server certificate (hex, upper case); empty for plain FTP.</summary>
    public string CertSha256 { get; } = "";
    public X509Certificate2? Certificate { get; }
    private readonly ServerProcess _server;
    private readonly string _conf = ServerProcess.TempDir("obnotra-ftpconf-");

    public FtpServer() : this(FtpMode.Plain) { }

    public FtpServer(FtpMode mode)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Servers", "ftpd.py");
        var args = new List<string> { script, "0", Root, User, Password };
        if (mode != FtpMode.Plain)
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
            var certPath = Path.Combine(_conf, "cert.pem");
            var keyPath = Path.Combine(_conf, "key.pem");
            File.WriteAllText(certPath, cert.ExportCertificatePem());
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
            Certificate = X509CertificateLoader.LoadCertificate(cert.RawData);
            CertSha256 = Convert.ToHexString(SHA256.HashData(cert.RawData));
            args.AddRange([mode == FtpMode.Implicit ? "implicit" : "explicit", certPath, keyPath]);
        }
        var port = ServerProcess.FreePort();
        args[1] = port.ToString();
        _server = ServerProcess.Start("/usr/bin/python3", args, port);
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
        try { Directory.Delete(_conf, true); } catch { }
    }
}
