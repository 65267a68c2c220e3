/*
 * Quotes values for a POSIX-style shell by wrapping them in single quotes, and flags values that
 * contain characters such as quotes, backslashes, backticks, line breaks or NUL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTra.Services
{
    public static class ShellQuote
    {
        public static string Arg(string value)
        {
            var s = value ?? "";
            // An empty value still yields one argument rather than none.
            if (s.Length == 0) return "''";
            // Each quote closes, escapes and reopens the quoting: it's becomes 'it'\''s'.
            return "'" + s.Replace("'", "'\\''") + "'";
        }

        public static string Args(IEnumerable<string> values) => string.Join(" ", values.Select(Arg));

        public static bool IsHostile(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (var ch in value)
            {
                if (ch == '\0' || ch == '\n' || ch == '\r' || ch == '\'' || ch == '`' || ch == '\\' || IsUnicodeQuote(ch))
                    return true;
            }
            return false;
        }

        public static bool IsUnicodeQuote(char c)
            => c is (>= '\u2018' and <= '\u201F') or '\uFF07' or '\uFF02'
               || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.InitialQuotePunctuation
                  or System.Globalization.UnicodeCategory.FinalQuotePunctuation;
    }
}
