/*
 * Checks, expands and launches user-defined external program commands that receive selected files
 * as separate arguments. Validate and PlaceholderError accept only a fully qualified .exe or .com
 * that is not a shell interpreter, with %1 placeholders standing alone or ending an option.
 * Tokenize, Has and Unescape parse the template, and Expand turns it into one argument per file.
 * PrepareLocal copies local files whose paths fail the character rules into a per-user,
 * access-restricted folder from SafeRoot, and DiscardStaged deletes those copies. BuildStartInfo
 * rechecks everything before building a ProcessStartInfo, and Hash ties a user approval to the
 * exact program and template.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Services.Integration;

public static class ExternalCommands
{
    /// <summary>
    /// MaxCommands limits imported commands and also sets how many hex characters Hash keeps;
    /// MaxItems limits files per launch; MaxStagedPath bounds paths built by StagePath and accepted
    /// by IsSafeLocalPath.
    /// </summary>
    public const int MaxCommands = 32;
    public const int MaxItems = 64;
    public const int MaxStagedPath = 240;

    /// <summary>
    /// When set, these replace the privacy setup (EnsurePrivate), the base folder
    /// (AppPaths.CommandRootBase) and the GetShortPathName lookup used inside SafeRoot.
    /// </summary>
    internal static Func<string, bool>? EnsurePrivateHook;
    internal static Func<string>? RootBaseHook;
    internal static Func<string, string?>? ShortPathHook;

    /// <summary>
    /// Win32 call returning the 8.3 short form of an existing path; SafeRoot falls back to it when
    /// the long folder path has characters SafePathRx rejects.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

    /// <summary>
    /// File names refused outright as the program, compared lowercased against its file name;
    /// unlike CodeInterpreters, no template makes these acceptable.
    /// </summary>
    private static readonly string[] Interpreters =
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "powershell_ise.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        "rundll32.exe", "regsvr32.exe", "bash.exe", "wsl.exe", "sh.exe", "conhost.exe", "forfiles.exe", "wmic.exe"
    };

    /// <summary>
    /// Returns null when the command is acceptable, or the first error message found; checkExists
    /// false skips only the File.Exists test, as SanitizeImported and IsLegacyRemoteTemplate use
    /// it.
    /// </summary>
    public static string? Validate(ExternalCommand c, bool checkExists = true)
    {
        if (string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 80 || c.Name.Any(char.IsControl))
            return L10n.T("Komut adı boş olamaz (en çok 80 karakter).");
        string program = c.Program?.Trim() ?? "";
        // The program must be a drive-letter path such as C:\Tools\x.exe; the explicit character
        // checks refuse UNC and other fully qualified forms, and any quote is refused.
        if (program.Length == 0 || program.Any(ch => char.IsControl(ch) || ch == '"') ||
            !Path.IsPathFullyQualified(program) ||
            !(char.IsAsciiLetter(program[0]) && program[1] == ':' && (program[2] is '/' or '\\')))
            return L10n.T("Program yolu mutlak olmalı (ör. C:\\Program Files\\…\\program.exe).");
        string ext = Path.GetExtension(program).ToLowerInvariant();
        // The extension is compared lowercased, so X.EXE passes while .bat, .cmd or .ps1 fail.
        if (ext is not (".exe" or ".com"))
            return L10n.T("Yalnız .exe programları çalıştırılır; .bat/.cmd/.ps1 gibi betikler argümanları yeniden yorumladığı için kabul edilmez.");
        if (Interpreters.Contains(Path.GetFileName(program).ToLowerInvariant()))
            return L10n.T("Komut yorumlayıcıları (cmd, PowerShell, wscript…) dış program olarak kullanılamaz: dosya adları komut gibi yorumlanabilir.");
        if (checkExists && !File.Exists(program)) return L10n.T("Program bulunamadı.");
        string tpl = c.Arguments ?? "";
        // Tabs are allowed because Tokenize treats them as separators; any other control character
        // rejects the template.
        if (tpl.Length > 2000 || tpl.Any(ch => ch < 0x20 && ch != '\t')) return L10n.T("Argüman şablonu geçersiz.");
        var tokens = Tokenize(tpl);
        if (tokens == null) return L10n.T("Argüman şablonunda kapanmamış tırnak var.");
        // Any %p or %P placeholder (not an escaped %%p) disables the command;
        // IsLegacyRemoteTemplate recognises such commands so imports keep them.
        if (Has(tpl, 'p')) return L10n.T(
            "Uzak yol yer tutucusu (%p) güvenlik nedeniyle kaldırıldı: programa sunucudan gelen ad/yol verilmez. Şablonu %1 ile yeniden tanımlayın (dosya güvenli bir adla geçici klasöre indirilir). Bu komut devre dışı.");
        // Each % must begin a known pair; the i++ skips the second character, so %%1 reads as an
        // escaped percent followed by a literal 1.
        for (int i = 0; i < tpl.Length; i++)
        {
            if (tpl[i] != '%') continue;
            if (i + 1 >= tpl.Length || tpl[i + 1] is not ('%' or '1' or 'P' or 'p'))
                return L10n.T("Şablonda yalnız %1 (yerel dosya), %p (uzak yol) ve %% kullanılabilir.");
            i++;
        }
        return PlaceholderError(Path.GetFileName(program), tokens);
    }

    /// <summary>
    /// Entries ending in .exe must equal the lowercased name; the rest match as prefixes, so
    /// python3.exe and node.exe count as code interpreters.
    /// </summary>
    public static bool IsCodeInterpreter(string exeName)
    {
        string name = exeName.ToLowerInvariant();
        return CodeInterpreters.Any(x => x.EndsWith(".exe", StringComparison.Ordinal)
            ? name == x
            : name.StartsWith(x, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the message for the first token that places %1 or %p badly, or null. Example with
    /// node.exe: -e %1 fails on the code-flag rule, and --file=%1 fails because code interpreters
    /// accept only a bare placeholder.
    /// </summary>
    private static string? PlaceholderError(string exeName, List<string> tokens)
    {
        bool codeInterpreter = IsCodeInterpreter(exeName);
        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i];
            if (!Has(token, '1') && !Has(token, 'p')) continue;
            // Outside code interpreters a placeholder may also end an option matched by
            // OptionPrefix, such as --out=%1 or /in:%1; prefix%1 or %1.txt is rejected.
            if (token is not ("%1" or "%p" or "%P") && (codeInterpreter || !OptionPrefix.IsMatch(token)))
                return codeInterpreter
                    ? L10n.T("Kod çalıştıran yorumlayıcılarda (python, node, perl…) %1/%p yalnız tek başına tam argüman olabilir; koda ya da seçeneğe gömülemez.")
                    : L10n.T("%1/%p yalnız tek başına tam argüman ya da --secenek=%1 biçiminde (yer tutucu SONDA) kullanılabilir; metne gömülemez.");
            // The previous token is compared case-insensitively against CodeFlags, so python -c %1
            // is refused even though %1 stands alone.
            if (codeInterpreter && i > 0 && CodeFlags.Contains(tokens[i - 1]))
                return L10n.T("Kod çalıştıran yorumlayıcılarda kod bayrağının (-c, -e, --eval, -r…) argümanı yer tutucu olamaz: dosya adı kod olarak çalışırdı.");
        }
        return null;
    }

    /// <summary>
    /// Splits on unquoted spaces and tabs, dropping the quote characters, and returns null for an
    /// unclosed quote. Example: -o "a b" "" yields -o, a b and an empty string.
    /// </summary>
    public static List<string>? Tokenize(string template)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        // Records that the current token used quotes, so an empty pair still produces an empty
        // argument instead of being skipped.
        bool quoted = false;
        foreach (char ch in template)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                quoted = true;
                continue;
            }
            if (!inQuotes && (ch == ' ' || ch == '\t'))
            {
                // Runs of separators produce no empty tokens unless quotes were seen.
                if (!quoted && current.Length <= 0) continue;
                tokens.Add(current.ToString());
                current.Clear();
                quoted = false;
                continue;
            }
            current.Append(ch);
        }
        if (inQuotes) return null;
        if (quoted || current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>
    /// Tokens without placeholders are emitted once; a token with %1 or %p is repeated per file.
    /// Example: --in=%1 with files A and B gives --in=A and --in=B; with no local files that token
    /// produces nothing.
    /// </summary>
    public static List<string> Expand(string template, IReadOnlyList<string> localFiles, IReadOnlyList<string> remotePaths)
    {
        var tokens = Tokenize(template)
            ?? throw new ArgumentException(L10n.T("Argüman şablonunda kapanmamış tırnak var."));
        var args = new List<string>();
        foreach (string token in tokens)
        {
            bool local = Has(token, '1');
            bool remote = Has(token, 'p');
            if (!local && !remote)
            {
                args.Add(Unescape(token, null, null));
                continue;
            }
            // When a token has both placeholders the longer list sets the count and the shorter
            // one fills with empty strings.
            int count = Math.Max(local ? localFiles.Count : 0, remote ? remotePaths.Count : 0);
            for (int i = 0; i < count; i++)
                args.Add(Unescape(token,
                    local && i < localFiles.Count ? localFiles[i] : "",
                    remote && i < remotePaths.Count ? remotePaths[i] : ""));
        }
        return args;
    }

    /// <summary>
    /// Scans % pairs left to right, skipping the character after each %, so %%1 holds no
    /// placeholder; the lowercase comparison lets k = 'p' also find %P.
    /// </summary>
    private static bool Has(string t, char k)
    {
        for (int i = 0; i + 1 < t.Length; i++)
        {
            if (t[i] != '%') continue;
            if (char.ToLowerInvariant(t[i + 1]) == k) return true;
            i++;
        }
        return false;
    }

    /// <summary>
    /// Replaces %%, %1 and %p in any case in one pass; a trailing % or an unknown pair is copied
    /// unchanged, and null values become empty text.
    /// </summary>
    private static string Unescape(string t, string? v1, string? vp)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < t.Length; i++)
        {
            if (t[i] == '%' && i + 1 < t.Length)
            {
                char k = char.ToLowerInvariant(t[i + 1]);
                if (k is '%' or '1' or 'p')
                {
                    sb.Append(k == '%' ? "%" : k == '1' ? (v1 ?? "") : (vp ?? ""));
                    i++;
                    continue;
                }
            }
            sb.Append(t[i]);
        }
        return sb.ToString();
    }

    public static bool NeedsLocal(ExternalCommand c) => Has(c.Arguments ?? "", '1');

    /// <summary>
    /// True for a %p template that would pass Validate, without the existence check, once every %p
    /// and %P became %1; SanitizeImported keeps these although Validate alone rejects them.
    /// </summary>
    public static bool IsLegacyRemoteTemplate(ExternalCommand c) =>
        Has(c.Arguments ?? "", 'p') && Validate(new ExternalCommand
        {
            Name = c.Name,
            Program = c.Program,
            Arguments = (c.Arguments ?? "").Replace("%p", "%1").Replace("%P", "%1")
        }, false) == null;

    public static bool NeedsRemote(ExternalCommand c) => Has(c.Arguments ?? "", 'p');

    /// <summary>
    /// Interpreters that run code from arguments; they are allowed as programs, but
    /// PlaceholderError limits placeholders to bare tokens not after a CodeFlags entry, and
    /// MustCopyForProgram reports true for them.
    /// </summary>
    private static readonly string[] CodeInterpreters =
    {
        "python", "pythonw", "py.exe", "pyw.exe", "node", "perl", "ruby", "php", "java", "javaw", "deno", "bun",
        "lua", "rscript", "tclsh", "wish", "awk", "gawk", "mawk", "julia", "groovy", "kotlin", "scala",
        "elixir", "erl", "racket", "guile", "osascript"
    };

    private static readonly HashSet<string> CodeFlags = new(StringComparer.OrdinalIgnoreCase)
    {
        "-c", "-e", "-E", "-r", "-p", "-m", "-x", "--eval", "--print", "--command", "-command",
        "-EncodedCommand", "/c", "/k", "-i", "--exec", "-exec", "-script", "--script"
    };

    /// <summary>
    /// Matches a whole token: one or two dashes or a slash, a name starting with a letter or digit,
    /// = or :, then %1, %p or %P at the very end.
    /// </summary>
    private static readonly Regex OptionPrefix = new(
        @"^(?:--?|/)[A-Za-z0-9][A-Za-z0-9_-]*[=:]%[1pP]$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Drive letter, then backslash segments of ASCII letters, digits and . _ ~ -, each starting
    /// with a letter, digit, _ or ~. C:\Users\me\a.pdf passes; a space, trailing backslash or
    /// segment starting with - fails.
    /// </summary>
    private static readonly Regex SafePathRx = new(@"^[A-Za-z]:(\\[A-Za-z0-9_~][A-Za-z0-9._~-]*)+$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The same segment rule, applied only to the part of a staged path after its root.
    /// </summary>
    private static readonly Regex StagedTailRx = new(@"^(\\[A-Za-z0-9_~][A-Za-z0-9._~-]*)+$",
        RegexOptions.CultureInvariant);

    public static bool IsSafeLocalPath(string? path) =>
        path != null && path.Length <= MaxStagedPath && SafePathRx.IsMatch(path);

    /// <summary>
    /// Builds an ASCII name: an extension of 1 to 16 letters or digits is kept lowercased,
    /// otherwise .bin; other stem characters become _. Example: Report final.PDF gives
    /// Report_final.pdf, a.tar.gz gives a_tar.gz, .bashrc gives bashrc.
    /// </summary>
    public static string SafeFileName(string? name, int maxStem = -1)
    {
        string full = name ?? "";
        int dot = full.LastIndexOf('.');
        string stem;
        string ext = "";
        if (dot > 0)
        {
            stem = full[..dot];
            string rawExt = full[(dot + 1)..];
            ext = rawExt.Length < 1 || rawExt.Length > 16 || !rawExt.All(char.IsAsciiLetterOrDigit)
                ? ".bin"
                : "." + rawExt.ToLowerInvariant();
        }
        else
        {
            stem = dot == 0 ? full[1..] : full;
        }
        string clean = new string(stem
            .Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')
            .ToArray()).TrimStart('-');
        // The default keeps stem plus extension within 100 characters; a given limit is raised to
        // at least 1, and StagePath passes 1 only to learn the extension.
        maxStem = maxStem < 0 ? 100 - ext.Length : Math.Max(1, maxStem);
        if (clean.Length > maxStem) clean = clean[..maxStem];
        // A stem that is empty or all underscores, as from a name made only of symbols, becomes
        // dosya.
        if (clean.Trim('_').Length == 0) clean = "dosya";
        if (IsReservedDeviceName(clean)) clean = "dosya_" + Guid.NewGuid().ToString("N")[..8];
        string result = clean + ext;
        // If DragPlan.IsSafeName rejects the result, a random 8-hex name keeps only the extension.
        return DragPlan.IsSafeName(result) ? result : "dosya_" + Guid.NewGuid().ToString("N")[..8] + ext;
    }

    /// <summary>
    /// Trailing dots, spaces and underscores are stripped first, so CON_ and nul. count as
    /// reserved; COM or LPT plus one digit, such as lpt1, also match, but COMX does not.
    /// </summary>
    public static bool IsReservedDeviceName(string stem)
    {
        string upper = stem.ToUpperInvariant().TrimEnd('.', ' ', '_');
        if (upper is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT" or "CONOUT$" or "CONIN")
            return true;
        if (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) ||
                                  upper.StartsWith("LPT", StringComparison.Ordinal)))
            return char.IsAsciiDigit(upper[3]);
        return false;
    }

    public static string? SafeRoot() => SafeRoot(out _);

    /// <summary>
    /// Tries the shared base, then the base with a random suffix. A candidate that throws or cannot
    /// be made private is skipped; one that is private but has unsafe characters in both long and
    /// short form ends the search with an error.
    /// </summary>
    public static string? SafeRoot(out string? error, bool strict = false)
    {
        error = null;
        string baseDir;
        try { baseDir = (RootBaseHook?.Invoke() ?? AppPaths.CommandRootBase).TrimEnd('\\'); }
        catch (Exception ex) { error = ex.Message; return null; }
        string[] candidates =
        {
            baseDir,                                       // paylaşılan: sonraki açılışlarda yeniden kullanılır
            baseDir + "-" + Guid.NewGuid().ToString("N")[..8]  // benzersiz: paylaşılan kök kullanılamazsa
        };
        foreach (string candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                if (!(EnsurePrivateHook?.Invoke(candidate) ?? EnsurePrivate(candidate))) continue;
                if (IsSafeLocalPath(candidate)) return candidate;
                string? shortPath;
                if (ShortPathHook != null)
                {
                    shortPath = ShortPathHook(candidate);
                }
                else
                {
                    // A zero return from GetShortPathName leaves shortPath null, so only the
                    // passable fallback remains.
                    var buffer = new StringBuilder(1024);
                    shortPath = GetShortPathName(candidate, buffer, buffer.Capacity) > 0 ? buffer.ToString() : null;
                }
                shortPath = shortPath?.TrimEnd('\\');
                if (shortPath != null && IsSafeLocalPath(shortPath)) return shortPath;
                // Non-strict callers accept a long path passing IsPassableLocalPath, which allows
                // spaces; strict callers need a SafePathRx match.
                if (!strict && IsPassableLocalPath(candidate)) return candidate;
                error = L10n.T("Geçici klasör yolu güvenli karakterlerden oluşmuyor; dış program çalıştırılmadı.");
                return null;
            }
            catch { continue; }
        }
        error = L10n.T("Dış program kopyaları için kullanıcıya özel izinli klasör kurulamadı (izinler doğrulanamadı); dosya kopyalanmadı/indirilmedi.");
        return null;
    }

    /// <summary>
    /// Refuses a folder owned by another account, then writes a protected ACL that drops inherited
    /// entries and gives inheritable full control only to the current user and LocalSystem. Success
    /// is decided by rereading it in VerifyPrivate, not by the write.
    /// </summary>
    public static bool EnsurePrivate(string dir)
    {
        try
        {
            var me = WindowsIdentity.GetCurrent().User;
            if (me is null) return false;
            var di = new DirectoryInfo(dir);
            var owner = di.GetAccessControl(AccessControlSections.Owner)
                          .GetOwner(typeof(SecurityIdentifier));
            if (owner is not null && !owner.Equals(me)) return false;
            var sec = new DirectorySecurity();
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { me, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                sec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(sec);
        }
        catch
        {
            return false;
        }
        return VerifyPrivate(dir);
    }

    /// <summary>
    /// True only if inheritance is blocked, the owner is the current user or unreadable, at least
    /// one rule exists and every rule allows the current user or LocalSystem; any error gives
    /// false.
    /// </summary>
    public static bool VerifyPrivate(string dir)
    {
        try
        {
            var me = WindowsIdentity.GetCurrent().User;
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var sec = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            if (me is null || !sec.AreAccessRulesProtected) return false;
            var owner = sec.GetOwner(typeof(SecurityIdentifier));
            if (owner is not null && !owner.Equals(me)) return false;
            var rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
            return rules.Count > 0 && rules.All(r => r.AccessControlType == AccessControlType.Allow
                && (r.IdentityReference.Equals(me) || r.IdentityReference.Equals(system)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds root\&lt;16 random hex&gt;\&lt;index&gt;\&lt;clean name&gt;. Example: root C:\T gives
    /// a 23-character folder; for x.pdf, maxName = 240 - 23 - 1 - 4 = 212, so the stem is capped at
    /// min(96, 212) = 96. Under 8 characters of room, it throws.
    /// </summary>
    public static string StagePath(string root, int index, string name)
    {
        string dir = Path.Combine(root, Guid.NewGuid().ToString("N")[..16],
            index.ToString(CultureInfo.InvariantCulture));
        string stem = SafeFileName(name, 1);
        string ext = Path.GetExtension(stem);
        int maxName = MaxStagedPath - dir.Length - 1 - ext.Length;
        if (maxName < 8) throw new InvalidOperationException(
            L10n.T("Geçici klasör yolu çok uzun; dış program için dosya hazırlanamadı."));
        string path = Path.Combine(dir, SafeFileName(name, Math.Min(100 - ext.Length, maxName)));
        if (path.Length > MaxStagedPath || !IsSafeStagedPath(path, root))
            throw new InvalidOperationException(
                L10n.T("Geçici klasör yolu çok uzun; dış program için dosya hazırlanamadı."));
        return path;
    }

    /// <summary>
    /// Accepts a fully strict path, or, within 260 characters, a path under a passable root whose
    /// tail meets the strict segment rule, so a root containing spaces can still hold cleanly named
    /// copies.
    /// </summary>
    public static bool IsSafeStagedPath(string full, string root)
    {
        if (IsSafeLocalPath(full)) return true;
        string trimmedRoot = root.TrimEnd('\\');
        return full.Length <= 260
            && full.StartsWith(trimmedRoot + "\\", StringComparison.OrdinalIgnoreCase)
            && IsPassableLocalPath(trimmedRoot)
            && StagedTailRx.IsMatch(full[trimmedRoot.Length..]);
    }

    private static readonly char[] ShellSeparators = { '&', '|', '^', '<', '>', '%', '!', '"', '`' };

    /// <summary>
    /// Looser rule for passing a path unchanged: fully qualified, not starting with \\, at most 260
    /// characters, no ShellSeparators, control or bidi/invisible characters, and no empty or
    /// dash-led segment after the drive; a trailing backslash counts as an empty segment.
    /// </summary>
    public static bool IsPassableLocalPath(string path) =>
        !string.IsNullOrEmpty(path) && path.Length <= 260 && Path.IsPathFullyQualified(path)
            && !path.StartsWith(@"\\", StringComparison.Ordinal)
            && path.IndexOfAny(ShellSeparators) < 0 && !path.Any(c => char.IsControl(c) || ShellSendMenu.IsBidiOrInvisible(c))
            && path.Split('\\', '/').Skip(1).All(seg => seg.Length > 0 && seg[0] != '-');

    public static Prepared PrepareLocal(IReadOnlyList<string> localFiles, string root, bool alwaysCopy = false) =>
        PrepareLocal(localFiles, () => (root, (string?)null), alwaysCopy);

    /// <summary>
    /// Files pass unchanged when strictly safe, or when passable and alwaysCopy is false; others
    /// become read-only copies. The root is requested only for the first copy, and if it is
    /// unavailable an empty list with the error is returned. Any exception removes copies made so
    /// far before rethrowing.
    /// </summary>
    public static Prepared PrepareLocal(IReadOnlyList<string> localFiles, Func<(string? Root, string? Error)> getRoot,
        bool alwaysCopy = false)
    {
        var paths = new List<string>();
        var staged = new List<string>();
        string? stageRoot = null;
        try
        {
            for (int i = 0; i < localFiles.Count; i++)
            {
                string file = localFiles[i];
                if (IsSafeLocalPath(file) || !alwaysCopy && IsPassableLocalPath(file))
                {
                    paths.Add(file);
                    continue;
                }
                if (stageRoot == null)
                {
                    var (root, error) = getRoot();
                    if (root == null)
                        return new Prepared(new List<string>(), null, error ?? L10n.T(
                            "Dış program kopyaları için kullanıcıya özel izinli klasör kurulamadı (izinler doğrulanamadı); dosya kopyalanmadı/indirilmedi."));
                    stageRoot = root;
                }
                string copy = StageReadOnlyCopy(stageRoot, i, file);
                paths.Add(copy);
                staged.Add(copy);
            }
        }
        catch
        {
            if (stageRoot != null) DiscardStaged(stageRoot, staged);
            throw;
        }
        // CopyWarning is set only when something was copied; Staged and Root let the caller
        // discard the copies later.
        return new Prepared(paths, staged.Count > 0 ? CopyWarningText : null, null, staged, stageRoot);
    }

    /// <summary>
    /// Maps each staged path to its first folder under root, such as root\&lt;hex&gt;\0\x.pdf to
    /// root\&lt;hex&gt;, ignoring paths outside root or directly in it, then deletes those folders;
    /// returns null or a message listing what stayed.
    /// </summary>
    public static string? DiscardStaged(string root, IEnumerable<string> stagedPaths)
    {
        string fullRoot;
        try { fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); }
        catch { return null; }
        var dirs = new List<string>();
        foreach (string staged in stagedPaths.ToList())
        {
            try
            {
                string full = Path.GetFullPath(staged);
                if (!full.StartsWith(fullRoot + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                string rest = full[(fullRoot.Length + 1)..];
                int sep = rest.IndexOf('\\');
                if (sep <= 0) continue;
                string top = fullRoot + "\\" + rest[..sep];
                if (!dirs.Contains(top, StringComparer.OrdinalIgnoreCase)) dirs.Add(top);
            }
            catch
            {
            }
        }
        if (dirs.Count == 0) return null;
        // When LocalPathSafety.ValidateRootChain returns null, nothing is deleted and its reason
        // is reported with the root.
        if (LocalPathSafety.ValidateRootChain(fullRoot, out string? reason) == null)
            return string.Format(L10n.T("Dış program için hazırlanan geçici kopyalar silinmedi ({0}); elle silebilirsiniz: {1}"),
                reason, fullRoot);
        var failed = new List<string>();
        foreach (string dir in dirs)
        {
            try
            {
                // Folders already gone count as removed; a false result or exception from
                // VerifiedDelete.Tree records the folder as failed.
                if (Directory.Exists(dir) && !VerifiedDelete.Tree(dir, false)) failed.Add(dir);
            }
            catch
            {
                failed.Add(dir);
            }
        }
        if (failed.Count == 0) return null;
        return string.Format(L10n.T("Dış program için hazırlanan geçici kopyalar silinmedi ({0}); elle silebilirsiniz: {1}"),
            L10n.T("klasör doğrulanamadı ya da kullanımda"), string.Join(", ", failed));
    }

    public static bool MustCopyForProgram(ExternalCommand c) =>
        IsCodeInterpreter(Path.GetFileName((c.Program ?? "").Trim()));

    public static string CopyWarningText =>
        L10n.T("Bu ad güvenle aktarılamıyor; salt okunur kopya açıldı, değişiklikler asıl dosyaya yazılmaz.");

    /// <summary>
    /// Copies into a fresh StagePath location without overwriting, then marks it read-only; on
    /// failure the new folder is removed through DiscardStaged and the exception rethrown.
    /// </summary>
    public static string StageReadOnlyCopy(string root, int index, string source)
    {
        string target = StagePath(root, index, Path.GetFileName(source));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
            MarkReadOnly(target);
        }
        catch
        {
            DiscardStaged(root, new[] { target });
            throw;
        }
        return target;
    }

    /// <summary>
    /// Failure to set the attribute is ignored, so a copy may stay writable.
    /// </summary>
    public static void MarkReadOnly(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        catch
        {
        }
    }

    public static bool SweepCopyDir(string dir) => VerifiedDelete.Tree(dir, true);

    /// <summary>
    /// SHA-256 over the trimmed, lowercased program, a newline and the arguments as written, cut to
    /// the first 32 uppercase hex characters. Editing program or template voids approval; Name is
    /// not included, and a null stored hash never matches.
    /// </summary>
    public static string Hash(ExternalCommand c) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes((c.Program ?? "").Trim().ToLowerInvariant() + "\n" + c.Arguments)))[..MaxCommands];
    public static bool IsApproved(ExternalCommand c) => c.ApprovedHash != null && c.ApprovedHash == Hash(c);

    public sealed record Prepared(List<string> Paths, string? CopyWarning, string? Error = null,
        IReadOnlyList<string>? Staged = null, string? Root = null);

    /// <summary>
    /// Rechecks the command and every path before launch and throws InvalidOperationException on
    /// the first problem: any remote path is refused, and each of at most MaxItems local paths must
    /// be strictly safe or passable.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(ExternalCommand c,
        IReadOnlyList<string> localFiles, IReadOnlyList<string> remotePaths,
        string? workingDir = null, bool checkExists = true)
    {
        string? error = Validate(c, checkExists);
        if (error != null) throw new InvalidOperationException(error);
        if (remotePaths.Count > 0) throw new InvalidOperationException(L10n.T("Uzak yol dış programa verilmez."));
        foreach (var local in localFiles)
            if (!IsSafeLocalPath(local) && !IsPassableLocalPath(local))
                throw new InvalidOperationException(string.Format(L10n.T(
                    "Dış programa yalnız obnoTra'nin hazırladığı güvenli yol verilir: {0}"), Display.MarkBidi(local)));
        if (localFiles.Count > MaxItems || remotePaths.Count > MaxItems)
            throw new InvalidOperationException(string.Format(L10n.T("Tek seferde en çok {0} öğe."), MaxItems));
        foreach (var file in localFiles)
            if (!Path.IsPathFullyQualified(file) || file.Any(char.IsControl))
                throw new InvalidOperationException(L10n.T("Yol geçersiz."));
        foreach (var remote in remotePaths)
        {
            if (!remote.StartsWith('/') || remote.Any(char.IsControl))
                throw new InvalidOperationException(L10n.T("Yol geçersiz."));
            var name = remote.TrimEnd('/');
            name = name[(name.LastIndexOf('/') + 1)..];
            if (name.Length > 0 && (!DragPlan.IsSafeName(name) || name.StartsWith('-')))
                throw new InvalidOperationException(string.Format(L10n.T(
                    "Uzak ad dış programa güvenle verilemez: {0}"), Display.MarkBidi(name)));
        }
        // UseShellExecute false with ArgumentList passes each expanded argument as its own entry,
        // so file names are not re-split on spaces.
        var psi = new ProcessStartInfo(c.Program.Trim())
        {
            UseShellExecute = false,   // ArgumentList: her argüman ayrı geçer
            CreateNoWindow = false
        };
        foreach (var arg in Expand(c.Arguments ?? "", localFiles, remotePaths))
            psi.ArgumentList.Add(arg);
        // The working folder falls back to the program's own folder, then the system directory.
        psi.WorkingDirectory = workingDir ?? Path.GetDirectoryName(c.Program.Trim()) ?? Environment.SystemDirectory;
        return psi;
    }

    /// <summary>
    /// Display text only: the program and each argument quoted with WindowsQuote.Arg and joined by
    /// spaces.
    /// </summary>
    public static string Preview(ProcessStartInfo psi) =>
        WindowsQuote.Arg(psi.FileName) + (psi.ArgumentList.Count > 0
            ? " " + string.Join(" ", psi.ArgumentList.Select(a => WindowsQuote.Arg(a)))
            : "");

    /// <summary>
    /// Keeps up to MaxCommands non-null commands that validate without the existence check or are
    /// legacy %p templates, returning clones with ApprovedHash cleared so each needs fresh
    /// approval.
    /// </summary>
    public static List<ExternalCommand> SanitizeImported(IEnumerable<ExternalCommand>? list) =>
        (list ?? Enumerable.Empty<ExternalCommand>())
            .Where(c => c != null && (Validate(c, false) == null || IsLegacyRemoteTemplate(c)))
            .Take(MaxCommands)
            .Select(c =>
            {
                var copy = c.Clone();
                copy.ApprovedHash = null;
                return copy;
            })
            .ToList();
}
