/*
 * Permission helpers for uploads: they mask modes to the low nine permission bits, add owner
 * write, and format the octal text used in messages.
 */
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

public sealed class RemotePermissionException(string message, System.Exception? inner = null) : System.UnauthorizedAccessException(message, inner);

public static class UploadPolicy
{
    /// <summary>Sahibin yazma izni biti.</summary>
    public const int OwnerWrite = 0x80;

    /// <summary>
    /// Example: mode 0x124 (octal 444) becomes 0x1A4 (octal 644). Bits above 0x1FF are dropped.
    /// </summary>
    public static int WritableMode(int mode) => (mode & 0x1FF) | OwnerWrite;

    public static bool NeedsFinalChmod(int mode) => (mode & OwnerWrite) == 0;

    /// <summary>
    /// Mode 0 yields "000", because the octal text is padded to three digits.
    /// </summary>
    public static string Octal(int mode) => System.Convert.ToString(mode & 0x1FF, 8).PadLeft(3, '0');

    /// <summary>Yolda satır sonu ya da NUL karakteri var mı.</summary>
    public static bool HasCommandBreak(string path) => path.IndexOfAny(['\r', '\n', '\0']) >= 0;

    public static string PermFailed(string path, int mode, string why) =>
        string.Format(L10n.T("{0}: izin {1} verilemedi ({2})."), path, Octal(mode), why);
}
