using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// Logic behind the fleet site selection: walking the site tree, resolving saved passwords,
/// filtering by group and search text, and building the group list.
/// </summary>
public static class FleetSelect
{
    /// <summary>The GroupList entry that means «no group filter».</summary>
    public const string AllGroups = "(tüm gruplar)";

    /// <summary>
    /// Walks the site tree: every site together with its folder path. Sites in the root get an empty path;
    /// nested folders are joined with " / ".
    /// </summary>
    public static IEnumerable<(Site Site, string Path)> Walk(SiteFolder root) => WalkInner(root, "");

    /// <summary>
    /// The iterator is lazy and depth-first. A folder's own sites come before those of its
    /// subfolders.
    /// </summary>
    static IEnumerable<(Site, string)> WalkInner(SiteFolder f, string path)
    {
        foreach (var s in f.Sites) yield return (s, path);
        foreach (var child in f.Folders)
        {
            // A folder "Web" inside "Clients" gets the path "Clients / Web".
            var childPath = string.IsNullOrEmpty(path) ? child.Name : path + " / " + child.Name;
            foreach (var item in WalkInner(child, childPath)) yield return item;
        }
    }

    /// <summary>
    /// Resolves a password without prompting. `null` = no saved password, it has to be asked for.
    /// `""` is a valid value for key sites; anonymous sites get the configured e-mail.
    /// </summary>
    public static string? ResolvePassword(Site s)
    {
        if (s.Login == LoginMethod.Anonymous) return App.Settings.AnonymousEmail;
        // A missing password becomes "" so key sites are never prompted.
        if (s.UsesKeyAuth) return Secrets.Unprotect(s.PasswordProtected) ?? "";
        var pass = Secrets.Unprotect(s.PasswordProtected);
        return string.IsNullOrEmpty(pass) ? null : pass;
    }

    /// <summary>Group filter plus search in name, host and folder.</summary>
    public static bool Matches(string name, string host, string folder, string group, string search)
    {
        // The group is compared with the whole folder path, ignoring case, so nested folders below
        // it do not match.
        if (!string.IsNullOrEmpty(group) && group != AllGroups
            && !string.Equals(folder, group, StringComparison.OrdinalIgnoreCase))
            return false;
        // An empty search keeps every site that passed the group filter.
        if (string.IsNullOrEmpty(search)) return true;
        return name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || host.Contains(search, StringComparison.OrdinalIgnoreCase)
            || folder.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Group list: [AllGroups] first, then the distinct non-empty folder names, sorted by the current culture.
    /// </summary>
    public static List<string> GroupList(IEnumerable<string> folders)
        => new[] { AllGroups }
            .Concat(folders.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase)
                           .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
            .ToList();
}
