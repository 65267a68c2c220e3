using Renci.SshNet;
using Renci.SshNet.Security;

namespace ObnoTra.Services.Remote;

/// <summary>
/// One key attempt of an agent login, handed to SSH.NET's PrivateKeyAuthenticationMethod as a
/// key source. The slots are made empty and filled by SshAgentAuth.Load, so the method can be
/// built before the agent is asked; an empty slot offers nothing.
/// </summary>
public sealed class AgentKeySlot : IPrivateKeySource
{
    public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; set; } = [];
}

/// <summary>
/// A public-key signature algorithm whose private key stays in the agent: SSH.NET offers
/// <see cref="Data"/> to the server and calls <see cref="Sign"/> for the login signature.
/// </summary>
public sealed class AgentHostAlgorithm : HostAlgorithm
{
    private readonly uint _flags;
    private readonly SshAgentKey _key;
    private readonly SshAgentClient _client;

    public AgentHostAlgorithm(string alg, uint flags, SshAgentKey key, SshAgentClient client) : base(alg)
    {
        _flags = flags;
        _key = key;
        _client = client;
    }

    /// <summary>The key blob (or certificate) the agent listed.</summary>
    public override byte[] Data => _key.Blob;

    /// <summary>The agent's signature blob, already in the wire form SSH.NET sends.</summary>
    public override byte[] Sign(byte[] data) => _client.Sign(_key, data, _flags);

    /// <summary>A client only signs with agent keys; it never verifies with them.</summary>
    public override bool VerifySignature(byte[] data, byte[] signature) =>
        throw new NotSupportedException();
}
