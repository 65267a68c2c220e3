using System.Buffers.Binary;
using System.Net.Sockets;

namespace ObnoTra.Services.Remote;

/// <summary>
/// ssh-agent on Linux and macOS: the Unix socket named by SSH_AUTH_SOCK. A fresh connection per
/// request keeps the transport stateless, as ssh-add does.
/// </summary>
public sealed class UnixSocketAgentTransport : ISshAgentTransport
{
    // The agent protocol caps a message at 256 KiB (draft-miller-ssh-agent, AGENT_MAX_LEN).
    internal const int MaxMessage = 256 * 1024;

    private readonly string _path;

    public UnixSocketAgentTransport(string path) => _path = path;

    public string Label => "ssh-agent";

    /// <summary>Sends the framed request and returns the reply without its length prefix.</summary>
    public byte[] Roundtrip(byte[] request, TimeSpan timeout)
    {
        using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        var ms = (int)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue);
        s.SendTimeout = ms;
        s.ReceiveTimeout = ms;
        try { s.Connect(new UnixDomainSocketEndPoint(_path)); }
        catch (SocketException ex)
        {
            throw new SshAgentException(string.Format(L10n.T("SSH agent soketine bağlanılamadı ({0}): {1}"), _path, ex.Message), ex);
        }
        using var stream = new NetworkStream(s, false);
        stream.Write(request);
        return ReadReply(stream);
    }

    /// <summary>Reads one length-prefixed agent reply; shared with the named-pipe transport.</summary>
    internal static byte[] ReadReply(Stream stream)
    {
        var len = new byte[4];
        stream.ReadExactly(len);
        var n = BinaryPrimitives.ReadUInt32BigEndian(len);
        if (n == 0 || n > MaxMessage) throw new SshAgentException(L10n.T("SSH agent yanıtı geçersiz uzunlukta."));
        var body = new byte[n];
        stream.ReadExactly(body);
        return body;
    }
}
