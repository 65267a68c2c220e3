/*
 * Guards FTP directory listings so that a malformed or oversized server reply is rejected instead
 * of producing a partial list. GuardedListingAsync sanitizes and absolutizes the path, builds an
 * MLSD, LIST -a or LIST command, fetches the raw lines, and checks the line count and each line's
 * size before any line is parsed through the client's own parser. Rejected and Unparseable wrap
 * failures in FtpListRejectedException, and IsParserFault tells which exceptions count as parse
 * failures.
 */
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Helpers;
using FluentFTP.Servers;
using ObnoTra.Services.Importers;

namespace ObnoTra.Services.Remote;

/// <summary>FTP LIST/MLSD yanıtları için sınırlar ve korumalı listeleme.</summary>
internal static class FtpListGuard
{
    /// <summary>
    /// A line longer than 8192 characters, or one with more than 64 '=' characters, rejects the
    /// whole listing.
    /// </summary>
    public const int MaxMachineLine = 8 * 1024;
    public const int MaxMachineEquals = 64;

    const FtpListOption RecursiveFlag = (FtpListOption)512;

    /// <summary>
    /// Exception types treated as parser failures, which callers can turn into an Unparseable
    /// rejection.
    /// </summary>
    public static bool IsParserFault(Exception e) => e is ArithmeticException or FormatException or NullReferenceException
        or ArgumentException or IndexOutOfRangeException or InvalidCastException;

    public static FtpListRejectedException Rejected(string path, string why) =>
        new(string.Format(L10n.T("Klasör listelenemedi: sunucunun liste yanıtı geçersiz ({0}); liste eksik olacağı için kullanılmadı: {1}"),
            why, ImportText.Quote(path, 200)));
    public static FtpListRejectedException Unparseable(string path, Exception e)
        => Rejected(path, string.Format(L10n.T("çözümlenemeyen yanıt: {0}"), e.GetType().Name));

    /// <summary>
    /// Dot entries may arrive without a name; any other entry with an empty name rejects the
    /// listing.
    /// </summary>
    public static void CheckNames(FtpListItem[] items, string path)
    {
        foreach (var it in items)
            if (string.IsNullOrEmpty(it.Name) && it.SubType is not (FtpObjectSubType.SelfDirectory or FtpObjectSubType.ParentDirectory))
                throw Rejected(path, L10n.T("adsız girdi"));   // '.' ve '..' adsız gelebilir; diğer adsız girdiler reddedilir
    }

    public static void CheckMachineLines(List<string> raw, string path)
    {
        for (int l = 0; l < raw.Count; l++)
        {
            var ln = raw[l];
            if (ln.Length > MaxMachineLine || ln.AsSpan().Count('=') > MaxMachineEquals)
                throw Rejected(path, string.Format(L10n.T("liste satırı çok uzun ya da çok fazla olgu içeriyor ({0}. satır)"), l + 1));
        }
    }

    // FluentFTP GetListing akışının korumalı sürümü: ham satırlar ayrıştırılmadan önce boyut ve satır sınırları denetlenir.
    public static async Task<FtpListItem[]> GuardedListingAsync(IGuardedListingClient c, BaseFtpClient client,
        string? path, FtpListOption opt, bool machine, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(path))
            path = SanitizerModule.SanitizePath(client, path);
        // The command is built from the absolute path, sanitized again, and the same path is later
        // handed to the line parser.
        path = await c.AbsoluteListingPathAsync(path, ct).ConfigureAwait(false);
        var cmd = (machine ? "MLSD" : opt.HasFlag(FtpListOption.AllFiles) ? "LIST -a" : "LIST")
            + " " + SanitizerModule.SanitizePath(client, path);
        var raw = await c.RawListingAsync(cmd, ct).ConfigureAwait(false);
        // The size check happens before parsing, so an oversized reply is refused without building
        // any items.
        RemotePath.CheckListSize(raw.Count);
        CheckMachineLines(raw, path);
        var items = new List<FtpListItem>();
        FtpListItem? previous = null;
        var recursive = opt.HasFlag(RecursiveFlag);
        for (var r = 0; r < raw.Count; r++)
        {
            ct.ThrowIfCancellationRequested();
            // The parser takes the index by ref so it can consume more than one line, and it
            // carries previous between lines.
            c.ParseListingLine(ref path, ref previous, items, raw, ref r, cmd, recursive, machine);
        }
        return items.ToArray();
    }

    /// <summary>
    /// True only when the options contain no flags other than AllFiles, Recursive and
    /// RecursiveFlag.
    /// </summary>
    public static bool Guardable(FtpListOption opt) => (opt & ~(FtpListOption.AllFiles | FtpListOption.Recursive | RecursiveFlag)) == 0;
}

public sealed class FtpListRejectedException : IOException
{
    public FtpListRejectedException(string message) : base(message) { }
}
