using System.Collections.Generic;
using System.Linq;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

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

    /// <summary>
    /// The watchdog of one open FTP session, started by its tab and ended with the session's own
    /// token. Once the connection has sat idle for KeepAliveSec it sends the configured commands
    /// at random intervals, until the idle lifetime runs out and the server may close it. SFTP
    /// and the HTTP-based clients need none: the commands are FTP commands.
    /// </summary>
    /// <param name="idleSince">When the tab last used the connection itself.</param>
    public static async Task RunAsync(Session session, Func<DateTime> idleSince, Action<LogLevel, string>? log)
    {
        if (session.Site.Protocol is not (Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit)) return;
        var ct = session.Cts.Token;
        var rnd = new System.Random();
        var i = 0;
        try
        {
            while (true)
            {
                // Settings are read every round, so a change in Options reaches open sessions.
                var s = App.Settings;
                await Task.Delay(System.TimeSpan.FromSeconds(Enabled(s) ? NextDelaySec(s, rnd) : 60), ct).ConfigureAwait(false);
                s = App.Settings;
                var since = idleSince();
                var now = System.DateTime.Now;
                // A dropped connection is left dropped: sending would reconnect it.
                if (!Enabled(s) || !session.Client.IsConnected || (now - since).TotalSeconds < s.KeepAliveSec
                    || Expired(s, since, now)) continue;
                var cmd = CommandAt(ParseCommands(s.KeepAliveCommands), i++);
                try
                {
                    var reply = await session.Client.ExecuteRawAsync(cmd, ct).ConfigureAwait(false);
                    if (s.KeepAliveLog) log?.Invoke(LogLevel.Command, L10n.T("Canlı tutma: ") + cmd + " → " + reply);
                }
                catch (System.OperationCanceledException) { throw; }
                catch (System.Exception ex)
                {
                    log?.Invoke(LogLevel.Warn, L10n.T("Canlı tutma komutu gönderilemedi: ") + SessionSecretMask.UserMessage(ex));
                }
            }
        }
        catch (System.OperationCanceledException) { }
    }
}
