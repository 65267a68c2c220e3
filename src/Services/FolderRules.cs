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
}
