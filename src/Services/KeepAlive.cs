using System.Collections.Generic;
using System.Linq;

namespace ObnoTra.Services;

/// <summary>Boştaki bağlantıyı canlı tutan komutlar ve zamanlaması.</summary>
public static class KeepAlive
{
    public const string DefaultCommands = "NOOP;PWD;TYPE I";

    /// <summary>"NOOP; PWD" → ["NOOP","PWD"]. Boş/yok → ["NOOP"].</summary>
    public static string[] ParseCommands(string? list)
    {
        // Splits on ';', ',' or newline and trims each part, so "NOOP; PWD\r\n" gives
        // ["NOOP","PWD"].
        var parts = (list ?? "").Split(new[] { ';', ',', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                                 .Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
        return parts.Length == 0 ? new[] { "NOOP" } : parts;
    }

    /// <summary>Veri kanalını bozmayan (liste/durum değiştirmeyen) komut — yalnız bunlar gönderilir.</summary>
    private static readonly HashSet<string> Safe = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "NOOP", "PWD", "XPWD", "TYPE I", "TYPE A", "SYST", "FEAT", "HELP", "STAT",
        "CWD .", "REST 0", "SITE HELP", "OPTS UTF8 ON",
    };

    /// <summary>
    /// An exact, case-insensitive match after trimming: "type i" is safe, "TYPE  I" with two spaces
    /// is not.
    /// </summary>
    public static bool IsSafe(string cmd) => Safe.Contains(cmd.Trim());

    /// <summary>Sırayla i. komut; güvenli değilse "NOOP".</summary>
    public static string CommandAt(string[] cmds, int i)
    {
        // The double modulo keeps the index in range for negative i: i=-1 with 3 commands gives 2.
        // cmds must not be empty.
        var c = cmds[((i % cmds.Length) + cmds.Length) % cmds.Length];
        return IsSafe(c) ? c : "NOOP";
    }

    /// <summary>Sonraki gönderim için sn cinsinden aralık (rastgele aralık).</summary>
    public static int NextDelaySec(Settings s, System.Random rnd)
    {
        // Never below 5 s, and hi is never below lo: min 2 and max 3 give 5. Next's upper bound is
        // exclusive, hence hi + 1.
        int lo = System.Math.Max(5, s.KeepAliveRandomMin), hi = System.Math.Max(lo, s.KeepAliveRandomMax);
        return lo == hi ? lo : rnd.Next(lo, hi + 1);
    }

    /// <summary>Sınırsız değilken oturum ömrü (boşta ilk kez) aşıldı mı.</summary>
    public static bool Expired(Settings s, System.DateTime idleSince, System.DateTime now)
        => s.KeepAliveMaxMinutes > 0 && (now - idleSince).TotalMinutes >= s.KeepAliveMaxMinutes;

    /// <summary>Bekçi bu ayar değerlerinde çalışmalı mı.</summary>
    public static bool Enabled(Settings s) => s.KeepAliveSec > 0;
}
