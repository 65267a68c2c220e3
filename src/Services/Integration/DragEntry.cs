namespace ObnoTra.Services.Integration;

/// <summary>
/// One item of a drag-out plan: its path under the dragged root, joined with '\' as Explorer and
/// the staging folder use it, and where it lives on the server.
/// </summary>
public sealed record DragEntry(string RelativePath, string RemotePath, bool IsDirectory, long Size, DateTime? Modified);
