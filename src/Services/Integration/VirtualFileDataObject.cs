namespace ObnoTra.Services.Integration;

/// <summary>
/// The data object of a drag of remote files out to Explorer. Besides the virtual files Explorer
/// copies, it carries the program's own drag payload, so dropping the same drag back on one of
/// the program's panes moves rows instead of staging files.
/// </summary>
public sealed class VirtualFileDataObject
{
    /// <summary>The program's own payload (a Views.DragPayload) riding along with the drag.</summary>
    public object? Payload { get; init; }

    /// <summary>
    /// The payload carried by the object found under the "obnoTra/virtual-drag" format; null for
    /// anything else, so a foreign drag offering that format name is not trusted.
    /// </summary>
    public static object? TryGetPayload(object? data) => data is VirtualFileDataObject v ? v.Payload : null;
}
