namespace ObnoTra.Services.Remote;

/// <summary>One entry of a remote listing, as every client reports it.</summary>
public sealed class RemoteEntry
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsLink { get; set; }
    /// <summary>-1 where the server gives no size (FTP folders).</summary>
    public long Size { get; set; }
    /// <summary>Null when the server gives no time.</summary>
    public DateTime? Modified { get; set; }
    /// <summary>Unix mode bits; -1 = unknown.</summary>
    public int Mode { get; set; } = -1;
    /// <summary>The server's raw permission text.</summary>
    public string Permissions { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Group { get; set; } = "";
}

/// <summary>Progress of one transfer.</summary>
public sealed class TransferProgress
{
    public long Transferred { get; set; }
    /// <summary>0 (or negative) when the size is unknown.</summary>
    public long Total { get; set; }
    public double BytesPerSecond { get; set; }
    /// <summary>0..100; 0 while the total is unknown.</summary>
    public double Percent => Total > 0 ? Math.Clamp(Transferred * 100.0 / Total, 0, 100) : 0;
}

/// <summary>
/// Marks a listing whose hidden entries could not be confirmed (see HiddenUnknownList).
/// </summary>
public interface IHiddenUnknownListing { }
