using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

/// <summary>
/// What one importer read from another program: the sites it could represent, the known host keys
/// it found and, for the "Alınmadı" list of the preview, every item it left out with the reason.
/// Nothing here touches the site tree; ExternalImport.Apply does that for the rows still included.
/// </summary>
public sealed class ImportBatch
{
    /// <summary>Site.Source of the sites this batch makes ("putty", "winscp", "filezilla", "hestia").</summary>
    public string Source { get; init; } = "";
    /// <summary>Shown in the preview title and used as the default folder name.</summary>
    public string Label { get; init; } = "";
    public List<ImportCandidate> Sites { get; } = new();
    public List<HostKeyCandidate> HostKeys { get; } = new();
    public List<string> NotImported { get; } = new();

    // Why the batch as a whole can no longer be trusted to be complete (a read stopped at a cap).
    private string? _uncertain;

    /// <summary>Records an item that was left out on purpose, with the reason shown to the user.</summary>
    public void Skip(string what, string why) => NotImported.Add(what + ": " + why);

    /// <summary>
    /// The source was read only in part, so any site may lack a setting that came later. Listed
    /// like a skipped item; LockAllIfUncertain then acts on it.
    /// </summary>
    public void MarkUncertain(string what, string why)
    {
        Skip(what, why);
        _uncertain ??= why;
    }

    /// <summary>
    /// After a partial read no site connects until its route is confirmed: a route or identity
    /// that stood in the unread part would otherwise be silently replaced by a direct connection.
    /// </summary>
    public void LockAllIfUncertain()
    {
        if (_uncertain is null) return;
        foreach (var c in Sites)
            SshConfigImporter.Lock(c, _uncertain, recoverable: true);
    }
}

/// <summary>One site an importer offers. Key identifies it inside the batch (jump links use it).</summary>
public sealed class ImportCandidate
{
    public string Key { get; init; } = "";
    public required Site Site { get; init; }
    /// <summary>Key of the candidate this site reaches its server through, if any.</summary>
    public string? JumpKey { get; set; }
    /// <summary>Derived from another session's setting (a jump host), not a session of its own.</summary>
    public bool Implicit { get; init; }
    /// <summary>Shown in the preview row; locks also land in the site's own Notes.</summary>
    public List<string> Notes { get; } = new();
    /// <summary>'/'-separated folder path under the import folder; empty for the folder itself.</summary>
    public string Folder { get; set; } = "";
    /// <summary>Already imported earlier from the same source (ExternalImport.MarkDuplicates).</summary>
    public bool Duplicate { get; set; }
    public bool Include { get; set; } = true;
}

/// <summary>
/// A host key another program already knew. ExternalImport.ResolveTrust fills the trust fields;
/// only a key the user ticks (Trust) becomes a pre-approval.
/// </summary>
public sealed class HostKeyCandidate
{
    /// <summary>In HostKeyTrust.TrustHost form, since ResolveTrust compares it with that.</summary>
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string KeyType { get; init; } = "";
    /// <summary>SHA-256 fingerprint, base64 without the "SHA256:" prefix.</summary>
    public string Fingerprint { get; init; } = "";
    public bool Trust { get; set; }
    public string? TrustKey { get; set; }
    /// <summary>"host:port" of the jump host the trust key goes through.</summary>
    public string? Via { get; set; }
    public bool AlreadyKnown { get; set; }
    public bool Conflict { get; set; }
    public bool Ambiguous { get; set; }
    /// <summary>Came from a hashed known_hosts line, matched by hashing a candidate host name.</summary>
    public bool FromHashedLine { get; init; }
    // IPv6 literals are bracketed so the port stays readable.
    public string HostPort => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
}
