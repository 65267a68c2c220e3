using System.Text.RegularExpressions;

namespace ObnoTra.Services.Remote;

/// <summary>The POST_LOGIN safety gate: only a short list of harmless commands may be sent
/// after login.</summary>
public static class FtpPostLogin
{
    /// <summary>One example per allowed command.</summary>
    public static IEnumerable<string> Examples => Rules.Select(r => r.Canon);

    /// <summary>One-line gate for POST_LOGIN commands: the canonical command, or why it is refused (empty canon = refused).</summary>
    public static bool TryCanonical(string? line, out string canonical, out string? error)
    {
        // Both outputs are set first, so every refusal returns an empty canonical.
        canonical = "";
        error = null;
        if (string.IsNullOrWhiteSpace(line)) { error = L10n.T("boş satır"); return false; }
        if (line.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) { error = L10n.T("satır sonu/NUL içeremez"); return false; }
        // A longer line is refused.
        if (line.Length > 64) { error = L10n.T("çok uzun (en çok 64 karakter)"); return false; }
        // Tab is allowed because it separates words below. Every other control character is
        // refused.
        foreach (var c in line) if (char.IsControl(c) && c != '\t') { error = L10n.T("denetim karakteri içeremez"); return false; }
        // Runs of spaces and tabs collapse to single spaces, so "site  umask\t022" becomes "SITE
        // UMASK 022".
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the CLNT agent name keeps its case: "clnt MyApp" becomes "CLNT MyApp".
        for (int i = 0; i < parts.Length; i++)
            if (i != 1 || !parts[0].Equals("CLNT", StringComparison.OrdinalIgnoreCase)) // the agent argument keeps its letter case
                parts[i] = parts[i].ToUpperInvariant();
        var norm = string.Join(' ', parts);
        foreach (var (re, canon) in Rules)
            if (re.IsMatch(norm))
            {
                // SITE IDLE seconds above a day are refused.
                if (norm.StartsWith("SITE IDLE ", StringComparison.Ordinal)
                    && int.Parse(norm[10..], System.Globalization.CultureInfo.InvariantCulture) > 86400)
                { error = L10n.T("SITE IDLE en çok 86400 sn"); return false; }
                canonical = norm; return true;
            }
        error = L10n.T("izin verilen komutlardan değil: ") + string.Join(", ", Examples);
        return false;
    }

    /// <summary>Settings stage: the canonical lines plus one explanation per bad line.</summary>
    public static (List<string> Lines, List<string> Problems) Validate(IEnumerable<string> lines)
    {
        var ok = new List<string>();
        var bad = new List<string>();
        int n = 0;
        foreach (var raw in lines ?? Array.Empty<string>())
        {
            // The counter includes blank lines, so the reported numbers match the user's own line
            // numbers.
            n++;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (TryCanonical(raw, out string canon, out string? why))
            {
                // Valid lines past the tenth are reported as problems and dropped.
                if (ok.Count >= MaxCommands) bad.Add(string.Format(L10n.T("{0}. satır: en çok {1} komut"), n, MaxCommands));
                else ok.Add(canon);
            }
            else bad.Add(string.Format(L10n.T("{0}. satır: {1}"), n, why));
        }
        return (ok, bad);
    }

    public const int MaxCommands = 10;

    /// <summary>
    /// The first matching rule wins. Each Canon is also the example listed in refusal messages.
    /// </summary>
    private static readonly (Regex Re, string Canon)[] Rules =
    {
        (new Regex(@"^SITE UMASK [0-7]{3,4}$", RegexOptions.CultureInvariant), "SITE UMASK 022"),
        (new Regex(@"^SITE IDLE [1-9][0-9]{0,4}$", RegexOptions.CultureInvariant), "SITE IDLE 600"),
        (new Regex(@"^OPTS UTF8 ON$", RegexOptions.CultureInvariant), "OPTS UTF8 ON"),
        (new Regex(@"^TYPE [AI]$", RegexOptions.CultureInvariant), "TYPE I"),
        (new Regex(@"^NOOP$", RegexOptions.CultureInvariant), "NOOP"),
        (new Regex(@"^CLNT [A-Za-z0-9._-]{1,40}$", RegexOptions.CultureInvariant), "CLNT obnoTra"),
    };
}
