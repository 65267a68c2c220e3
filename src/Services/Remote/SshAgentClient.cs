using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTra.Services.Remote;

/// <summary>
/// One public key the agent holds. The private half never leaves the agent; signing goes back
/// to it through <see cref="SshAgentClient.Sign"/>.
/// </summary>
public sealed class SshAgentKey
{
    internal SshAgentKey(byte[] blob, string comment)
    {
        Blob = blob;
        Comment = comment;
        Type = HostKeyTrust.BlobKeyType(blob) ?? "?";
        Fingerprint = SshAgentAuth.NormalizeFingerprint(Convert.ToBase64String(SHA256.HashData(blob)));
        Algorithms = AlgorithmsFor(Type);
    }

    /// <summary>The public key blob as the agent lists it (key type first).</summary>
    public byte[] Blob { get; }
    public string Comment { get; }
    /// <summary>Key type from the blob, e.g. "ssh-ed25519" or "ssh-rsa".</summary>
    public string Type { get; }
    /// <summary>"SHA256:…" without base64 padding, as ssh-add -l prints it.</summary>
    public string Fingerprint { get; }
    /// <summary>Signature algorithms offered to the server for this key, with the agent's sign
    /// flags for each (RSA keys sign SHA-2 only through these flags).</summary>
    public IReadOnlyList<(string alg, uint flags)> Algorithms { get; }
    /// <summary>Ed25519, ECDSA and RSA keys and their OpenSSH certificates; DSA and
    /// security-key (sk-) types are listed but not used.</summary>
    public bool Supported => Algorithms.Count > 0;

    // SSH_AGENT_RSA_SHA2_256 / SSH_AGENT_RSA_SHA2_512 (draft-miller-ssh-agent §4.5.1).
    internal const uint RsaSha256 = 2, RsaSha512 = 4;

    private static IReadOnlyList<(string, uint)> AlgorithmsFor(string type) => type switch
    {
        // SHA-1 "ssh-rsa" signatures are refused by current servers, so only the SHA-2 forms go.
        "ssh-rsa" => [("rsa-sha2-512", RsaSha512), ("rsa-sha2-256", RsaSha256)],
        "ssh-rsa-cert-v01@openssh.com" => [("rsa-sha2-512-cert-v01@openssh.com", RsaSha512), ("rsa-sha2-256-cert-v01@openssh.com", RsaSha256)],
        "ssh-ed25519" or "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521"
            or "ssh-ed25519-cert-v01@openssh.com" or "ecdsa-sha2-nistp256-cert-v01@openssh.com"
            or "ecdsa-sha2-nistp384-cert-v01@openssh.com" or "ecdsa-sha2-nistp521-cert-v01@openssh.com" => [(type, 0u)],
        _ => [],
    };

    /// <summary>"ed25519 SHA256:… comment", the form the site manager lists and parses back.</summary>
    public override string ToString()
    {
        var t = Type.StartsWith("ssh-", StringComparison.Ordinal) ? Type[4..] : Type;
        return (t + " " + Fingerprint + " " + AuthPrompt.Clean(Comment)).Trim();
    }
}

/// <summary>
/// Speaks the SSH agent protocol (draft-miller-ssh-agent) over one transport: lists the keys
/// and asks for signatures. Each call is one request and one reply.
/// </summary>
public sealed class SshAgentClient
{
    private const byte AgentFailure = 5;
    private const byte RequestIdentities = 11, IdentitiesAnswer = 12;
    private const byte SignRequest = 13, SignResponse = 14;
    // A hostile or confused agent must not make the client allocate without bound.
    private const int MaxKeys = 1000;

    private readonly ISshAgentTransport _transport;

    public SshAgentClient(ISshAgentTransport transport) => _transport = transport;

    public TimeSpan ListTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>Long enough for an agent that asks the user to confirm (ssh-add -c) or to touch a key.</summary>
    public TimeSpan SignTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public string Label => _transport.Label;

    public IReadOnlyList<SshAgentKey> ListKeys()
    {
        var reply = Call([RequestIdentities], ListTimeout);
        if (reply.Length == 0 || reply[0] != IdentitiesAnswer)
            throw new SshAgentException(string.Format(L10n.T("{0} anahtar listesini vermedi."), Label));
        var r = new Reader(reply, 1);
        var n = r.UInt32();
        if (n > MaxKeys) throw new SshAgentException(string.Format(L10n.T("{0} geçersiz yanıt verdi."), Label));
        var keys = new List<SshAgentKey>((int)n);
        for (var i = 0; i < n; i++)
        {
            var blob = r.String();
            var comment = Encoding.UTF8.GetString(r.String());
            keys.Add(new SshAgentKey(blob, comment));
        }
        return keys;
    }

    /// <summary>The signature blob (algorithm name and signature) the agent made over data.</summary>
    public byte[] Sign(SshAgentKey key, byte[] data, uint flags)
    {
        var req = new MemoryStream();
        req.WriteByte(SignRequest);
        WriteString(req, key.Blob);
        WriteString(req, data);
        Span<byte> f = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(f, flags);
        req.Write(f);
        var reply = Call(req.ToArray(), SignTimeout);
        if (reply.Length > 0 && reply[0] == SignResponse)
            return new Reader(reply, 1).String();
        // A refused confirmation, a locked agent and a removed key all answer SSH_AGENT_FAILURE.
        throw new SshAgentException(reply.Length > 0 && reply[0] == AgentFailure
            ? string.Format(L10n.T("{0} imzalamayı reddetti ({1}); anahtar kaldırılmış, agent kilitli ya da onay verilmemiş olabilir."), Label, key.Fingerprint)
            : string.Format(L10n.T("{0} geçersiz yanıt verdi."), Label));
    }

    /// <summary>Frames the message with its length, sends it and returns the reply body.</summary>
    private byte[] Call(byte[] body, TimeSpan timeout)
    {
        var msg = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(msg, (uint)body.Length);
        body.CopyTo(msg, 4);
        try { return _transport.Roundtrip(msg, timeout); }
        catch (SshAgentException) { throw; }
        catch (Exception ex)
        {
            throw new SshAgentException(string.Format(L10n.T("{0} ile konuşulamadı: {1}"), Label, ex.Message), ex);
        }
    }

    private static void WriteString(Stream s, byte[] b)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(len, (uint)b.Length);
        s.Write(len);
        s.Write(b);
    }

    /// <summary>Reads SSH wire types; a short or oversized field is an agent fault.</summary>
    private ref struct Reader(byte[] buf, int pos)
    {
        private int _pos = pos;

        public uint UInt32()
        {
            if (buf.Length - _pos < 4) throw new SshAgentException(L10n.T("SSH agent yanıtı kısa."));
            var v = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(_pos));
            _pos += 4;
            return v;
        }

        public byte[] String()
        {
            var n = UInt32();
            if (n > buf.Length - _pos) throw new SshAgentException(L10n.T("SSH agent yanıtı kısa."));
            var v = buf.AsSpan(_pos, (int)n).ToArray();
            _pos += (int)n;
            return v;
        }
    }
}
