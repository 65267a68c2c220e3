using System.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services;

public static class Navigation
{
    /// <summary>Adın sonunda nokta + harf/rakamdan oluşan 1-5 karakterlik uzantı varsa dosya sayılır.</summary>
    public static bool LooksLikeFile(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot (".bashrc") or a trailing dot does not count as an extension.
        if (dot <= 0 || dot == name.Length - 1) return false;
        var ext = name[(dot + 1)..];
        // "archive.tar.gz" yields "gz" and counts as a file. "v1.2-beta" yields "2-beta", whose
        // '-' fails the check.
        return ext.Length is >= 1 and <= 5 && ext.All(char.IsLetterOrDigit);
    }

    /// <summary>Bağlantının klasör sayılıp sayılmayacağı; kip otomatikse ada göre tahmin edilir.</summary>
    public static bool LinkIsDirectory(LinkResolveMode mode, string name) => mode switch
    {
        LinkResolveMode.AlwaysFile => false,
        LinkResolveMode.AlwaysFolder => true,
        _ => !LooksLikeFile(name)
    };
}
