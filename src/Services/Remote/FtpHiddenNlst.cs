using FluentFTP;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Commande NLST qui inclut les fichiers cachés (<c>-a</c>).
/// </summary>
internal static class FtpHiddenNlst
{
    /// <summary>
    /// CR and LF are removed so a path cannot split the command: "a\r\nb" gives "NLST -a ab".
    /// </summary>
    public static string Command(string path) => "NLST -a " + path?.Replace("\r", "").Replace("\n", "");
}
