/*
 * Models one node of the saved-sites tree, each node holding its own sites and child folders. The
 * search methods walk that tree recursively and depth-first, and they match by reference, so a
 * cloned site or folder is never found.
 */
using ObnoTra.Services;
using static ObnoTra.Services.L10n;

namespace ObnoTra.Models;

/// <summary>
/// A folder in the saved-sites tree. Folders and sites live in the same
/// <see cref="SiteManager"/> structure; this is for display/organizing only
/// and never affects connection behaviour.
/// </summary>
public class SiteFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = T("Yeni Klasör");
    public List<SiteFolder> Folders { get; set; } = [];
    public List<Site> Sites { get; set; } = [];

    /// <summary>All sites in this folder and every subfolder beneath it, regardless of depth.</summary>
    public IEnumerable<Site> AllSites()
    {
        // Yields this folder's own sites before descending, and does so lazily, so the lists must
        // not change while the result is being enumerated.
        foreach (var s in Sites) yield return s;
        foreach (var f in Folders)
            foreach (var s in f.AllSites()) yield return s;
    }

    /// <summary>
    /// Finds the folder directly holding <paramref name="target"/>, compared by reference.
    /// </summary>
    public SiteFolder FindParentFolder(SiteFolder target)
    {
        foreach (var f in Folders)
        {
            // Only children are checked, so the root itself, or a folder outside the tree, gives
            // null.
            if (ReferenceEquals(f, target)) return this;
            var found = f.FindParentFolder(target);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Finds the folder directly holding <paramref name="target"/>, compared by reference.
    /// </summary>
    public SiteFolder FindParentFolder(Site target)
    {
        if (Sites.Any(s => ReferenceEquals(s, target))) return this;
        foreach (var f in Folders)
        {
            var found = f.FindParentFolder(target);
            if (found != null) return found;
        }
        return null;
    }
}
