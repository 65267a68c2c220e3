using System.IO;

namespace ObnoTra.Services.Remote;

/// <summary>
/// The jump host (bastion) could not be used. An IOException, so a passing failure on the way
/// to the bastion is retried; <see cref="Permanent"/> marks a refusal that no retry can change
/// (RetryPolicy.IsTransient checks it).
/// </summary>
public sealed class JumpHostException : IOException
{
    public JumpHostException(string message, Exception? inner = null) : base(message, inner) { }

    public bool Permanent { get; init; }
}

/// <summary>The server's host key was refused by the trust policy (HostKeyTrust); never retried.</summary>
public sealed class HostKeyRejectedException : Exception
{
    public HostKeyRejectedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// An imported SFTP site whose route or identity was cleared must be set up again in the Site
/// Manager before it connects (RemoteArchive.LockRefusal gives the text).
/// </summary>
public sealed class IdentitySetupRequiredException : Exception
{
    public IdentitySetupRequiredException(string message) : base(message) { }
}

/// <summary>The OpenSSH user certificate of a site is missing, unreadable or does not fit its key.</summary>
public sealed class SshCertificateException : Exception
{
    public SshCertificateException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The private key file could not be opened with any passphrase at hand. ConnectRetry counts it
/// as an authentication error, and the wizard shows its message unchanged.
/// </summary>
public sealed class SftpPassphraseException : Exception
{
    public SftpPassphraseException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The SSH agent (ssh-agent, the Windows OpenSSH agent or Pageant) could not give a usable key.
/// No retry can change that, so RetryPolicy never retries it.
/// </summary>
public sealed class SshAgentException : Exception
{
    public SshAgentException(string message, Exception? inner = null) : base(message, inner) { }
}
