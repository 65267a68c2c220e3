using System.Text.RegularExpressions;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Publish;

/// <summary>
/// Where a safe publish keeps its working folders on the server. The publish folder sits beside
/// the site when it can ("/.obnotra-yayin/www" for "/www"), so old copies are never served; for
/// the server root, or when the outside folder cannot be made, it sits inside the site as
/// "&lt;site&gt;/.obnotra-yayin" (SiteScanner and PublishPlanner skip that name at the root).
/// </summary>
public static class PublishPaths
{
    public const string FolderName = ".obnotra-yayin";

    /// <summary>"/" for empty, otherwise "/a/b" with no trailing slash; Windows-style separators
    /// typed into a box count as '/'.</summary>
    public static string Norm(string? path) => RemotePath.Normalize((path ?? "").Trim().Replace('\\', '/'));

    /// <summary>The preferred publish folder for a site root, and whether it lies inside the site.</summary>
    public static (string Root, bool Inside) For(string remoteRoot)
    {
        var site = Norm(remoteRoot);
        // The server root has no outside.
        if (site == "/") return (InsideFallback(site), true);
        return (RemotePath.Combine(RemotePath.Combine(RemotePath.Parent(site), FolderName), RemotePath.Name(site)), false);
    }

    public static string InsideFallback(string remoteRoot) => RemotePath.Combine(Norm(remoteRoot), FolderName);

    /// <summary>Upload area of one publish; the live site is not touched until the swap.</summary>
    public static string Stage(string root, string id) => RemotePath.Combine(root, "hazirlik/" + id);

    /// <summary>Folder of all publish records; each holds manifest.json and the displaced files.</summary>
    public static string Backups(string root) => RemotePath.Combine(root, "yedekler");

    public static string Backup(string root, string id) => RemotePath.Combine(Backups(root), id);

    private static readonly Regex IdRx = new(@"^\d{8}-\d{6}(-geri)?(-\d{1,4})?$", RegexOptions.CultureInvariant);

    /// <summary>Ids made by SafePublisher: "yyyyMMdd-HHmmss", "-geri" for a rollback, "-N" on a clash.</summary>
    public static bool ValidId(string? id) => id != null && IdRx.IsMatch(id);

    /// <summary>A relative path read from a manifest or vault tree: '/'-separated, no leading
    /// slash, and every segment a safe name, so it can never reach outside its root.</summary>
    public static bool SafeRel(string? rel) =>
        !string.IsNullOrEmpty(rel) && rel.Length <= 4096 && !RemotePath.TooDeep(rel)
        && rel.Split('/').All(s => !RemotePath.IsUnsafeName(s));
}
