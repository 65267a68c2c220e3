/*
 * Builds hidden staging names that sit next to a remote target: a "new" name for the file being
 * written and an "old" name for the file being replaced. Each name carries a 16-hex-character tag,
 * an HMAC of the normalized path under a per-install key, so the same path always gets the same
 * tag while the key lasts. The Unique variants add 12 random hex characters, and the two Is
 * methods recognise these name shapes.
 */
namespace ObnoTra.Services.Remote;

/// <summary>Uzak hedefler için staging yolları: hedefin yanında, yola bağlı etiketli geçici (yeni) ve eski adlar.</summary>
public static class RemoteStaging
{
    public const string NewPrefix = ".obnotra-yeni-";
    public const string OldPrefix = ".obnotra-eski-";

    /// <summary>
    /// Reuses the key file if it holds at least 32 bytes; otherwise writes 32 fresh bytes to a .tmp
    /// file and moves it into place. On any exception it returns a key that lives only in memory,
    /// so tags will differ in the next run.
    /// </summary>
    private static byte[] LoadSecret()
    {
        try
        {
            var p = Path.Combine(AppPaths.DataDir, "staging.key");
            if (File.Exists(p))
            {
                var b = File.ReadAllBytes(p);
                if (b.Length >= 32) return b;
            }
            Directory.CreateDirectory(AppPaths.DataDir);
            var fresh = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var opt = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
            // On Unix, only the owner can read or write the key file.
            if (!OperatingSystem.IsWindows()) opt.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            var tmp = p + ".tmp";
            using (var f = new FileStream(tmp, opt)) f.Write(fresh);
            File.Move(tmp, p, overwrite: true);
            return fresh;
        }
        catch { return System.Security.Cryptography.RandomNumberGenerator.GetBytes(32); }
    }
    /// <summary>
    /// Lazy loads the key at most once per process, on the first call to Tag.
    /// </summary>
    private static readonly Lazy<byte[]> Secret = new(LoadSecret);

    /// <summary>
    /// Keeps the first 8 of the 32 HMAC bytes, giving 16 lowercase hex characters.
    /// </summary>
    private static string Tag(string remotePath)
        => Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(Secret.Value, System.Text.Encoding.UTF8.GetBytes(RemotePath.Normalize(remotePath))), 0, 8).ToLowerInvariant();

    public static string TempPathFor(string remotePath) => RemotePath.Combine(RemotePath.Parent(remotePath), NewPrefix + Tag(remotePath));
    /// <summary>
    /// 6 random bytes become 12 lowercase hex characters after the dash.
    /// </summary>
    public static string UniqueTempPathFor(string remotePath) => TempPathFor(remotePath) + "-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public static string OldPathFor(string remotePath) => RemotePath.Combine(RemotePath.Parent(remotePath), OldPrefix + Tag(remotePath));
    public static string UniqueOldPathFor(string remotePath) => OldPathFor(remotePath) + "-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public static bool IsOwnUniqueTempFor(string name, string targetPath)
    {
        var prefix = NewPrefix + Tag(targetPath) + "-";
        if (!name.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var s = name.AsSpan(prefix.Length);
        // 12 is the length of the random suffix from UniqueTempPathFor.
        if (s.Length != 12) return false;
        foreach (var c in s)
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        return true;
    }
    public static bool IsNewStagingName(string name)
    {
        if (!name.StartsWith(NewPrefix, StringComparison.Ordinal)) return false;
        var s = name.AsSpan(NewPrefix.Length);
        // 16 is the tag length, so only TempPathFor-style names match; names with a unique suffix
        // do not.
        if (s.Length != 16) return false;
        foreach (var c in s)
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        return true;
    }
}
