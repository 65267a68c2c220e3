using System.IO.Pipes;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Windows' "OpenSSH Authentication Agent" service (and agents that imitate it, such as
/// KeePassXC or 1Password): a named pipe, by default \\.\pipe\openssh-ssh-agent. Compiles
/// everywhere; only Windows has such pipes.
/// </summary>
public sealed class PipeAgentTransport : ISshAgentTransport
{
    private const string DefaultPipe = "openssh-ssh-agent";
    private const string PipePrefix = @"\\.\pipe\";

    private readonly string _pipe;

    /// <param name="pipe">Pipe name without the \\.\pipe\ prefix.</param>
    public PipeAgentTransport(string pipe) => _pipe = pipe;

    public string Label => "OpenSSH agent (" + _pipe + ")";

    /// <summary>
    /// SSH_AUTH_SOCK when it names a pipe (Windows OpenSSH honours it the same way), else the
    /// service's own pipe.
    /// </summary>
    public static string PipeFromEnvironment()
    {
        var env = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK")?.Trim();
        if (!string.IsNullOrEmpty(env))
        {
            var slashed = env.Replace('/', '\\');
            if (slashed.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase) && slashed.Length > PipePrefix.Length)
                return slashed[PipePrefix.Length..];
        }
        return DefaultPipe;
    }

    /// <summary>True when the pipe is open, i.e. the agent service runs. Enumerating the pipe
    /// folder does not take up one of the pipe's instances, as opening it would.</summary>
    public bool Exists()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return Directory.EnumerateFiles(PipePrefix)
                .Any(p => string.Equals(Path.GetFileName(p), _pipe, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>Sends the framed request and returns the reply without its length prefix.</summary>
    public byte[] Roundtrip(byte[] request, TimeSpan timeout)
    {
        var ms = (int)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue);
        using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.Connect(ms); }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            throw new SshAgentException(L10n.T("SSH agent bulunamadı: Windows 'OpenSSH Authentication Agent' hizmeti ya da Pageant çalışmıyor."), ex);
        }
        // A pipe has no read timeout of its own; the token bounds the wait for the agent, which
        // may be waiting for the user to confirm.
        using var cts = new CancellationTokenSource(ms);
        return Task.Run(async () =>
        {
            await pipe.WriteAsync(request, cts.Token).ConfigureAwait(false);
            await pipe.FlushAsync(cts.Token).ConfigureAwait(false);
            var len = new byte[4];
            await pipe.ReadExactlyAsync(len, cts.Token).ConfigureAwait(false);
            var n = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(len);
            if (n == 0 || n > UnixSocketAgentTransport.MaxMessage) throw new SshAgentException(L10n.T("SSH agent yanıtı geçersiz uzunlukta."));
            var body = new byte[n];
            await pipe.ReadExactlyAsync(body, cts.Token).ConfigureAwait(false);
            return body;
        }).GetAwaiter().GetResult();
    }
}
