using System.Runtime.CompilerServices;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Entry list marked as having an unconfirmed hidden-entry state.
/// </summary>
public sealed class HiddenUnknownList : List<RemoteEntry>, IHiddenUnknownListing
{
    /// <summary>
    /// Copies the items. HiddenEntries.Unknown detects the state by this list's type alone.
    /// </summary>
    public HiddenUnknownList(IEnumerable<RemoteEntry> items) : base(items) { }
}

/// <summary>
/// Hidden-entry marker and path rule.
/// </summary>
public static class HiddenEntries
{
    /// <summary>Whether the listing is marked as hidden-state unknown.</summary>
    public static bool Unknown(IReadOnlyList<RemoteEntry> list) =>
        list is IHiddenUnknownListing;

    /// <summary>
    /// Any segment of a relative path starting with ".".
    /// </summary>
    public static bool HasHiddenSegment(string rel) =>
        rel.Split('/', '\\').Any(c => c.Length > 0 && c[0] == '.');
}
