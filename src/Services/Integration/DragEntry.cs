namespace ObnoTra.Services.Integration;

/// <summary>
/// One planned item of a protected drag: its path under the staging root
/// (backslash-joined, the way Explorer receives it), the remote path it comes
/// from, and what the listing said about it.
/// </summary>
public sealed record DragEntry(string RelativePath, string RemotePath, bool IsDirectory, long Size, DateTime? Modified);
