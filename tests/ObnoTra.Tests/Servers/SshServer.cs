using System.Diagnostics;

namespace ObnoTra.Tests.Servers;

/// <summary>
/// OpenSSH's sshd (Debian's openssh-server) on 127.0.0.1 with its own config, host key, port and
/// keys in a temp folder. It logs in the local account tests/prereqs.sh creates, by password, by
/// the key in <see cref="KeyFile"/> (authorized_keys) or by <see cref="CertKeyFile"/> with its
/// certificate signed by the server's trusted user CA (that key alone is not authorized).
/// Given an agent root (a copy of a panel server's files), it logs in root too and takes every
/// user's keys from that copy, as obnotra-agent.sh writes them there.
/// </summary>
public sealed class SshServer : IDisposable
{
    public const string User = "obnotrasftp", Password = "obnotra-sftp-pw";
    public int Port => _server.Port;
    public string KeyFile => Path.Combine(_conf, "id_ed25519");
    public string CertKeyFile => Path.Combine(_conf, "id_cert");
    public string CertFile => CertKeyFile + "-cert.pub";
    /// <summary>The host key's SHA-256 fingerprint without its "SHA256:" prefix, as ssh-keygen -l prints it.</summary>
    public string HostKeySha256 { get; }
    /// <summary>A folder owned by <see cref="User"/> for the files of one test class.</summary>
    public string Root { get; } = ServerProcess.TempDir("obnotra-sftp-");
    public string Output => _server.Output;

    private readonly string _conf = ServerProcess.TempDir("obnotra-sshd-");
    private readonly ServerProcess _server;

    public SshServer(string? agentRoot = null)
    {
        // sshd refuses to start without its privilege separation folder.
        Directory.CreateDirectory("/run/sshd");
        // The server reads authorized_keys and the CA key as the logged-in user.
        File.SetUnixFileMode(_conf, (UnixFileMode)Convert.ToInt32("755", 8));
        var host = Path.Combine(_conf, "host_ed25519");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", host);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", KeyFile);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", CertKeyFile);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(_conf, "ca"));
        Run("ssh-keygen", "-q", "-s", Path.Combine(_conf, "ca"), "-I", "obnotra-test", "-n", User, "-V", "-5m:+1h", CertKeyFile + ".pub");
        File.Copy(KeyFile + ".pub", Path.Combine(_conf, "authorized_keys"));
        HostKeySha256 = Run("ssh-keygen", "-l", "-E", "sha256", "-f", host + ".pub").Split(' ')[1]["SHA256:".Length..];
        Run("chown", User + ":", Root);

        var port = ServerProcess.FreePort();
        var config = Path.Combine(_conf, "sshd_config");
        File.WriteAllText(config, $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {host}
            PidFile none
            UsePAM no
            StrictModes no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication yes
            AuthorizedKeysFile {(agentRoot is null ? _conf + "/authorized_keys" : agentRoot + "%h/.ssh/authorized_keys")}
            TrustedUserCAKeys {_conf}/ca.pub
            AllowUsers {User}{(agentRoot is null ? "" : " root\nSetEnv OBNOTRA_AGENT_ROOT=" + agentRoot)}
            AllowTcpForwarding yes
            Subsystem sftp internal-sftp
            LogLevel VERBOSE
            """);
        _server = ServerProcess.Start("/usr/sbin/sshd", ["-D", "-e", "-f", config], port);
    }

    /// <summary>Runs a tool to its end and returns its output; a failure fails the test.</summary>
    public static string Run(string file, params string[] args) => Run(file, null, args);

    public static string Run(string file, IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {err.Result}");
        return output;
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
        try { Directory.Delete(_conf, true); } catch { }
    }
}

/// <summary>
/// A real ssh-agent on its own socket, holding the keys given to <see cref="Add"/>.
/// </summary>
public sealed class SshAgent : IDisposable
{
    private readonly string _dir = ServerProcess.TempDir("obnotra-agent-");
    private readonly Process _agent;
    public string Socket => Path.Combine(_dir, "agent.sock");

    public SshAgent()
    {
        var psi = new ProcessStartInfo("ssh-agent") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-D", "-a", Socket }) psi.ArgumentList.Add(a);
        _agent = Process.Start(psi)!;
        for (var i = 0; i < 100 && !File.Exists(Socket); i++) Thread.Sleep(50);
        if (!File.Exists(Socket)) throw new InvalidOperationException("ssh-agent did not start");
    }

    public void Add(string keyFile) => SshServer.Run("ssh-add", new Dictionary<string, string> { ["SSH_AUTH_SOCK"] = Socket }, keyFile);

    public void Dispose()
    {
        try { _agent.Kill(true); _agent.WaitForExit(5000); } catch { }
        _agent.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
