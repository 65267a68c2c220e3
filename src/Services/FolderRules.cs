namespace ObnoTra.Services;

/// <summary>
/// Yeni klasör veya site açarken ad doluysa "ad (2)", "ad (3)"… biçiminde boş bir ad üretir.
/// </summary>
public static class FolderRules
{
    public static string UniqueName(string name, Func<string, bool> exists)
    {
        // Candidates run from "name (2)" to "name (9999)", and the first one that is free is
        // returned. The bare name itself is never checked.
        for (int i = 2; i < 10000; i++)
        {
            var c = $"{name} ({i})";
            if (!exists(c)) return c;
        }
        // The 6-character GUID suffix is not passed to exists.
        return name + " (" + Guid.NewGuid().ToString("N")[..6] + ")";
    }

    /// <summary>
    /// Where a file of a folder transfer goes when its top folder's name is taken at the target
    /// (Settings.OverwriteFolders): Merge keeps the path, Skip gives null (the folder is left
    /// out), Rename puts the folder under a free name beside it. rel is "folder/…/file"; a lone
    /// file keeps its path.
    /// </summary>
    public static string? TargetRel(string rel, OverwriteFolderRule rule, Func<string, bool> exists)
    {
        var cut = rel.IndexOfAny(['/', '\\']);
        if (cut < 0 || rule == OverwriteFolderRule.Merge || !exists(rel[..cut])) return rel;
        return rule == OverwriteFolderRule.Skip ? null : UniqueName(rel[..cut], exists) + rel[cut..];
    }
}
