using ObnoTra.Models;
using System.Collections.Generic;

namespace ObnoTra.Services;

/// <summary>Tree nodes: virtual groups (Favorites/Recently used), user folders and sites.</summary>
public enum SiteNodeKind { Group, Folder, Site }

/// <summary>
/// Display node for the site tree; Tag returns whichever member matches Kind.
/// </summary>
public sealed class SiteNode
{
    public SiteNodeKind Kind { get; init; }
    public string Title { get; init; } = "";
    public SiteGroup? Group { get; init; }
    public SiteFolder? Folder { get; init; }
    public Site? Site { get; init; }
    public List<SiteNode> Children { get; } = new();
    public int Count { get; set; }
    /// <summary>The object a node carries, whatever its kind.</summary>
    public object? Tag => Kind switch { SiteNodeKind.Group => Group, SiteNodeKind.Folder => Folder, _ => Site };
    /// <summary>
    /// Pre-order: the node, then each child's whole subtree in order.
    /// </summary>
    public IEnumerable<SiteNode> Flatten()
    {
        yield return this;
        foreach (var c in Children) foreach (var d in c.Flatten()) yield return d;
    }
}
