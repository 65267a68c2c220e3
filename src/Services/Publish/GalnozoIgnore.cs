/*
 * Turns ignore-file text into an ordered list of anchored regular-expression rules and answers
 * whether a relative path is excluded. Parse adds the built-in defaults before the user's lines,
 * so a later user line, including a "!" line, can override a default. IsIgnored runs through every
 * rule in order, and the last rule that matches decides the result. Load reads the ignore file
 * from the local root, and a missing file gives the defaults alone.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObnoTra.Services.Publish;

/// <summary>
/// Yerel klasördeki <c>.ciciignore</c> dosyası; yayının dışında tutulacakları belirtir, kendisi de yayınlanmaz.
/// .gitignore'un alt kümesi; satır sırası önemlidir, daha sonraki kural önceki kararı geçersiz kılar.
/// <c>#</c> yorum, boş satır yok sayılır.
/// </summary>
public sealed class GalnozoIgnore
{
    public const string FileName = ".ciciignore";

    /// <summary>Varsayılan olarak eklenenler: ekip çalışması kirleri, gizli anahtarlar ve geçici yerleşim önekleri.</summary>
    public static readonly string[] Defaults = new[] { ".git/", ".svn/", ".hg/", ".idea/", ".vscode/", "node_modules/", ".DS_Store", "Thumbs.db", "desktop.ini", "*.swp", "*~", ".env", ".env.*", "*.pem", "*.key", "id_rsa*", "id_ed25519*", FileName }
        .Concat(LocalStaging.TempPrefixes.Select(p => p + "*"))
        .ToArray();

    /// <summary>
    /// Each rule holds the compiled pattern, whether it re-includes ("!") and whether it applies to
    /// folders only. List order is rule order.
    /// </summary>
    private readonly List<(Regex Re, bool Neg, bool DirOnly)> _rules = new();

    public static GalnozoIgnore Parse(string? text, bool withDefaults = true)
    {
        GalnozoIgnore c = new();
        if (withDefaults) foreach (string d in Defaults) c.Add(d);
        // Removing "\r" lets files with CRLF line endings split cleanly on "\n".
        foreach (string line in (text ?? "").Replace("\r", "").Split('\n')) c.Add(line);
        return c;
    }

    public static GalnozoIgnore Load(string localRoot)
    {
        string file = Path.Combine(localRoot, FileName);
        return Parse(File.Exists(file) ? File.ReadAllText(file) : null);
    }

    private void Add(string line)
    {
        // Only trailing whitespace is trimmed, so a leading space stays part of the pattern.
        string l = line.TrimEnd();
        if (l.Length == 0 || l.StartsWith('#')) return;
        bool neg = l.StartsWith('!');
        if (neg) l = l[1..];
        bool dirOnly = l.EndsWith('/');
        l = l.TrimEnd('/');
        if (l.Length == 0) return;
        bool folded = l.StartsWith('/') || l.Contains('/');
        l = l.TrimStart('/');
        _rules.Add((new Regex("^" + (folded ? "" : "(?:.*/)?") + Glob(l) + "$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking), neg, dirOnly));
    }

    private static string Glob(string g)
    {
        StringBuilder sb = new();
        for (int i = 0; i < g.Length; i++)
        {
            switch (g[i])
            {
                case '*' when i + 1 < g.Length && g[i + 1] == '*':
                    if (i + 2 < g.Length && g[i + 2] == '/') { sb.Append("(?:.*/)?"); i += 2; }
                    else { sb.Append(".*"); i++; }
                    break;
                // A single "*" or "?" never crosses a "/", so it stays inside one path segment.
                case '*': sb.Append("[^/]*"); break;
                case '?': sb.Append("[^/]"); break;
                default: sb.Append(Regex.Escape(g[i].ToString())); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Göreli yol: "alt/klasör/dosya.png"; "\" ayraçları ve baştaki/sondaki "/" kabul edilir.</summary>
    public bool IsIgnored(string relPath, bool isDirectory)
    {
        // "\a\b\" and "a/b" both become "a/b" before matching.
        relPath = relPath.Replace('\\', '/').Trim('/');
        bool ignored = false;
        foreach ((Regex re, bool neg, bool dirOnly) in _rules)
        {
            // A folder-only rule matches just the folder's own path: "node_modules/" does not
            // match "node_modules/a.js".
            if (dirOnly && !isDirectory) continue;
            // Later matches overwrite earlier ones, so "*.pem" then "!cert.pem" leaves cert.pem
            // published.
            if (re.IsMatch(relPath)) ignored = !neg;
        }
        return ignored;
    }
}
