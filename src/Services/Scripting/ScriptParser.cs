/*
 * Turns script text into a ScriptProgram. Line endings are normalized and blank or comment lines
 * are skipped. Each remaining line is tokenized, its command word is looked up, and its argument
 * count and per-command rules are checked. The line then adds either a ScriptCommand or a
 * ScriptError carrying its 1-based line number, so one call collects every error instead of
 * stopping at the first. After all lines are read, MatchBlocks pairs each if or foreach-site with
 * its end and stores the end's index in BlockEnd.
 */
namespace ObnoTra.Services.Scripting;

/// <summary>Metin betiğini satır satır çözer (ayrıştırır) ve bir komut listesine dönüştürür.</summary>
public static class ScriptParser
{
    /// <summary>
    /// Command words are matched case-insensitively, so "PUT" and "put" are the same; the keys,
    /// sorted, also form the list shown in the unknown-command message.
    /// </summary>
    private static readonly Dictionary<string, ScriptOp> Ops = new(StringComparer.OrdinalIgnoreCase)
    {
        ["set"] = ScriptOp.Set, ["log"] = ScriptOp.Log, ["site"] = ScriptOp.Site, ["disconnect"] = ScriptOp.Disconnect,
        ["lcd"] = ScriptOp.Lcd, ["cd"] = ScriptOp.Cd, ["mkdir"] = ScriptOp.Mkdir, ["put"] = ScriptOp.Put, ["get"] = ScriptOp.Get,
        ["mput"] = ScriptOp.MPut, ["mget"] = ScriptOp.MGet, ["delete"] = ScriptOp.Delete, ["rmdir"] = ScriptOp.Rmdir, ["deltree"] = ScriptOp.DelTree,
        ["rename"] = ScriptOp.Rename, ["chmod"] = ScriptOp.Chmod, ["sync"] = ScriptOp.Sync, ["compare-mode"] = ScriptOp.CompareMode,
        ["pgp-encrypt"] = ScriptOp.PgpEncrypt, ["pgp-decrypt"] = ScriptOp.PgpDecrypt,
        ["exists"] = ScriptOp.Exists, ["require-exists"] = ScriptOp.RequireExists, ["fail-on-error"] = ScriptOp.FailOnError, ["foreach-site"] = ScriptOp.ForEachSite,
        ["if"] = ScriptOp.If, ["end"] = ScriptOp.End, ["wait"] = ScriptOp.Wait
    };
    /// <summary>
    /// Inclusive argument-count ranges, counted without the command word. Parse reads Arity[op]
    /// directly, so every op in Ops needs an entry here or Parse throws KeyNotFoundException.
    /// Example: "put a.txt /in" has 2 args, inside (1, 2).
    /// </summary>
    private static readonly Dictionary<ScriptOp, (int Min, int Max)> Arity = new()
    {
        [ScriptOp.Set] = (2, 2), [ScriptOp.Log] = (1, 99), [ScriptOp.Site] = (1, 1), [ScriptOp.Disconnect] = (0, 0),
        [ScriptOp.Lcd] = (1, 1), [ScriptOp.Cd] = (1, 1), [ScriptOp.Mkdir] = (1, 1), [ScriptOp.Put] = (1, 2), [ScriptOp.Get] = (1, 2),
        [ScriptOp.MPut] = (1, 1), [ScriptOp.MGet] = (1, 1), [ScriptOp.Delete] = (1, 1), [ScriptOp.Rmdir] = (1, 1), [ScriptOp.DelTree] = (2, 2),
        [ScriptOp.Rename] = (2, 2), [ScriptOp.Chmod] = (2, 2), [ScriptOp.Sync] = (1, 2), [ScriptOp.CompareMode] = (1, 1),
        [ScriptOp.PgpEncrypt] = (3, 3), [ScriptOp.PgpDecrypt] = (4, 4),
        [ScriptOp.Exists] = (1, 1), [ScriptOp.RequireExists] = (1, 1),
        [ScriptOp.FailOnError] = (1, 1), [ScriptOp.ForEachSite] = (1, 1), [ScriptOp.If] = (1, 3), [ScriptOp.End] = (0, 0), [ScriptOp.Wait] = (1, 1)
    };

    public static ScriptProgram Parse(string text)
    {
        var prog = new ScriptProgram();
        // CRLF is replaced before lone CR so each Windows line ending becomes one LF; reversing
        // the order would turn CRLF into two breaks and shift every later line number.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int li = 0; li < lines.Length; li++)
        {
            string line = lines[li].Trim();
            // Only whole lines are comments; a # later in a line stays part of a token.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//"))
                continue;

            List<string> toks = Tokenize(line, out string? tokErr);
            if (tokErr != null)
            {
                prog.Errors.Add(new ScriptError(li + 1, tokErr));
                continue;
            }
            if (toks.Count == 0) continue;

            // A line starting with an empty quoted token ("") gives an empty command word, which
            // is reported here as unknown.
            if (!Ops.TryGetValue(toks[0], out ScriptOp op))
            {
                prog.Errors.Add(new ScriptError(li + 1,
                    string.Format(L10n.T("Bilinmeyen komut: '{0}'. Tanınan komutlar: {1}"), toks[0], string.Join(", ", Ops.Keys.OrderBy(x => x)))));
                continue;
            }
            // Arguments exclude the command word, matching how Arity counts them.
            var args = toks.Skip(1).ToList();
            (int min, int max) = Arity[op];
            if (args.Count < min || args.Count > max)
            {
                prog.Errors.Add(new ScriptError(li + 1, string.Format(L10n.T("'{0}' komutu {1}–{2} argüman alır, {3} verildi."), toks[0], min, max, args.Count)));
                continue;
            }
            // Validate runs only after the count check, so it may index args[0] or args[1]
            // wherever the minimum guarantees them.
            string? valErr = Validate(op, args);
            if (valErr != null)
            {
                prog.Errors.Add(new ScriptError(li + 1, valErr));
                continue;
            }
            // Line is 1-based and Raw is the trimmed source line, later reused in unclosed-block
            // messages.
            prog.Commands.Add(new ScriptCommand { Op = op, Line = li + 1, Raw = line, Args = args });
        }
        // Only accepted commands take part in matching, so an if rejected above leaves its end
        // unmatched and yields a second error.
        MatchBlocks(prog);
        return prog;
    }

    /// <summary>
    /// Returns the localized message for a broken rule, or null; ops without a case accept any
    /// arguments that passed the count check.
    /// </summary>
    private static string? Validate(ScriptOp op, List<string> args)
    {
        switch (op)
        {
            // Exactly three digits 0–7, so "0755" and "648" are rejected.
            case ScriptOp.Chmod: if (!IsOctalMode(args[0])) return string.Format(L10n.T("chmod ilk argümanı 3 haneli sekizlik izin olmalı (ör. 644, 755); '{0}' geçersiz."), args[0]); break;
            case ScriptOp.FailOnError: if (!args[0].Equals("on", StringComparison.OrdinalIgnoreCase) && !args[0].Equals("off", StringComparison.OrdinalIgnoreCase)) return L10n.T("fail-on-error yalnız 'on' veya 'off' alır."); break;
            case ScriptOp.Sync:
                if (!args[0].Equals("upload", StringComparison.OrdinalIgnoreCase) && !args[0].Equals("download", StringComparison.OrdinalIgnoreCase))
                    return L10n.T("sync ilk argümanı 'upload' veya 'download' olmalı.");
                // The second argument is optional and checked only when present.
                if (args.Count == 2 && !args[1].Equals("mirror", StringComparison.OrdinalIgnoreCase) && !args[1].Equals("timestamps", StringComparison.OrdinalIgnoreCase))
                    return L10n.T("sync ikinci argümanı yalnız 'mirror' ya da 'timestamps' (yalnız tarihleri eşitle) olabilir.");
                break;
            case ScriptOp.CompareMode: if (!new[] { "size", "time", "hash" }.Contains(args[0].ToLowerInvariant())) return L10n.T("compare-mode yalnız 'size', 'time' veya 'hash' alır."); break;
            // The literal "--onayla" acts as a required confirmation word; any other second
            // argument rejects the line.
            case ScriptOp.DelTree: if (!args[1].Equals("--onayla", StringComparison.OrdinalIgnoreCase)) return L10n.T("deltree özyinelemeli siler; kazara kullanımı önlemek için ikinci argüman '--onayla' olmalıdır."); break;
            // Example: "0" and "3601" fail the range, "abc" fails the parse.
            case ScriptOp.Wait: if (!int.TryParse(args[0], out int w) || w < 1 || w > 3600) return L10n.T("wait 1–3600 saniye arası bir sayı alır."); break;
            case ScriptOp.Set: if (!IsValidVarName(args[0])) return string.Format(L10n.T("Geçersiz değişken adı: '{0}'. Harf/rakam/alt çizgi kullanın."), args[0]); break;
        }
        return null;
    }

    private static bool IsOctalMode(string s) => s.Length == 3 && s.All(c => c is >= '0' and <= '7');
    /// <summary>
    /// Names are 1–40 characters and start with a letter or underscore: "_a1" passes, "1a" does
    /// not; char.IsLetter also accepts non-ASCII letters.
    /// </summary>
    private static bool IsValidVarName(string s) => s.Length > 0 && s.Length <= 40 && (char.IsLetter(s[0]) || s[0] == '_') && s.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// <summary>if/foreach-site blok sonlarını (end) yığınla eşleştirir; eşleşmeyen ya da eksik kapatmaları programa hata olarak ekler.</summary>
    private static void MatchBlocks(ScriptProgram prog)
    {
        // Holds Commands indexes of open blocks; the innermost is on top, so each end closes the
        // latest opener.
        var stack = new Stack<int>();
        for (int i = 0; i < prog.Commands.Count; i++)
        {
            ScriptCommand c = prog.Commands[i];
            if (c.Op is ScriptOp.If or ScriptOp.ForEachSite) stack.Push(i);
            else if (c.Op == ScriptOp.End)
            {
                if (stack.Count == 0) prog.Errors.Add(new ScriptError(c.Line, L10n.T("Eşleşmeyen 'end'.")));
                else prog.Commands[stack.Pop()].BlockEnd = i;
            }
        }
        // Stack enumeration yields the top first, so unclosed blocks are reported innermost first.
        foreach (int open in stack)
            prog.Errors.Add(new ScriptError(prog.Commands[open].Line, string.Format(L10n.T("'{0}' bloğu 'end' ile kapatılmamış."), prog.Commands[open].Raw)));
    }

    /// <summary>Tırnaklı argümanları, tırnak-içi boşlukları ve \" / \\ kaçışlarını destekleyen basit bir tokenizer.</summary>
    private static List<string> Tokenize(string line, out string? error)
    {
        error = null;
        var tokens = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;
        // Tracks whether a token has started even with no characters, so "" yields an empty
        // argument rather than nothing.
        bool hasToken = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Only \" and \\ are escapes; other backslashes such as in C:\dir stay literal.
            // Example: a\"b becomes a"b.
            if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\'))
            {
                sb.Append(line[++i]);
                hasToken = true;
                continue;
            }
            // Quote marks are dropped and may appear mid-token: ab"c d" becomes the single token
            // abc d.
            if (c == '"')
            {
                inQuotes = !inQuotes;
                hasToken = true;
                continue;
            }
            if (!inQuotes && char.IsWhiteSpace(c))
            {
                if (hasToken) { tokens.Add(sb.ToString()); sb.Clear(); hasToken = false; }
                continue;
            }
            sb.Append(c);
            hasToken = true;
        }
        // The partial tokens come back with the error, but Parse discards them once it sees the
        // error.
        if (inQuotes)
        {
            error = L10n.T("Kapanmamış tırnak.");
            return tokens;
        }
        // Flushes the last token, since no trailing whitespace ends it.
        if (hasToken) tokens.Add(sb.ToString());
        return tokens;
    }
}
