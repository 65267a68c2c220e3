using System.Text.RegularExpressions;

namespace ObnoTra.Services.Publish;

/// <summary>Yerel bir klasördeki Git deposunun HEAD bilgisini salt okuma ile çözer:
/// .git/HEAD (ref ya da 40/64 hex), .git bir dosyaysa "gitdir:" ile gösterilen gerçek dizin (git-worktree)
/// ve gerekirse packed-refs. Depoyu silmez, taşımaz, değiştirmez; her hata null döner.</summary>
public static class GitInfo
{
    /// <summary>HEAD'in gösterdiği commit'i (Commit, false) olarak döner; klasör bir depo değilse
    /// ya da HEAD güvenle çözülemiyorsa null döner.</summary>
    public static (string Commit, bool Dirty)? Read(string dir)
    {
        try
        {
            var gitPath = Path.Combine(dir, ".git");
            var gitDir = gitPath;
            if (File.Exists(gitPath)) // worktree: .git bir dosyadır ve gerçek dizini gösterir
            {
                var marker = File.ReadLines(gitPath).FirstOrDefault() ?? "";
                if (!marker.StartsWith("gitdir:", StringComparison.Ordinal))
                    return null;
                // Skips the 7-character "gitdir:" prefix and resolves a relative path against dir,
                // so "gitdir: ../main/.git/worktrees/x" points into the main repository.
                gitDir = Path.GetFullPath(Path.Combine(dir, marker[7..].Trim()));
            }
            if (!Directory.Exists(gitDir))
                return null;
            var head = File.ReadAllText(Path.Combine(gitDir, "HEAD")).Trim();
            // A bare 40 or 64 hex digit hash in HEAD is taken as the commit itself.
            if (IsSha(head)) return (head, false);
            if (!head.StartsWith("ref: ", StringComparison.Ordinal)) return null;
            var refName = head[5..].Trim();
            // ref adı yalnızca refs/ altında ve güvenli karakterlerle kabul edilir; ".." reddedilir
            if (!Regex.IsMatch(refName, @"^refs/[A-Za-z0-9._/-]{1,200}$") || refName.Contains("..")) return null;
            // In a worktree, refs and packed-refs live in the directory named by "commondir".
            var commonDir = gitDir;
            var commonFile = Path.Combine(gitDir, "commondir");
            if (File.Exists(commonFile))
                commonDir = Path.GetFullPath(Path.Combine(gitDir, File.ReadAllText(commonFile).Trim()));
            // "refs/heads/main" becomes commonDir\refs\heads\main on Windows.
            var looseRefPath = Path.Combine(commonDir, refName.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(looseRefPath))
            {
                var sha = File.ReadAllText(looseRefPath).Trim();
                // A loose ref file wins over packed-refs, and a malformed one gives null with no
                // fallback.
                return IsSha(sha) ? (sha, false) : null;
            }
            // gevşek ref yoksa packed-refs'e bakılır
            var packPath = Path.Combine(commonDir, "packed-refs");
            if (!File.Exists(packPath)) return null;
            foreach (var outLine in File.ReadLines(packPath))
            {
                // Entries are "<sha> <ref>". "#" header lines fail IsSha and "^" peeled lines have
                // no space, so both are skipped.
                var parts = outLine.Split(' ', 2);
                if (parts.Length == 2 && parts[1].Trim() == refName && IsSha(parts[0]))
                    return (parts[0], false);
            }
            return null;
        }
        catch { return null; } // tüm G/Ç ve biçim hataları null döner
    }

    /// <summary>
    /// 40 digits for SHA-1 repositories, 64 for SHA-256 ones, in either letter case.
    /// </summary>
    private static bool IsSha(string s) => (s.Length is 40 or 64) && s.All(Uri.IsHexDigit);
}
