/*
 * Resolves a site's effective recycle settings into normalized remote paths, defaulting a blank
 * site root to "/" and placing a relative recycle folder under that root; RecycleBin.TrashRootFor
 * reads the resulting record.
 */
using System.Collections.Concurrent;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Per-site remote recycle settings.</summary>
public sealed record RecycleConfig(
    bool Enabled,
    bool OnOverwrite,
    string SiteRoot,
    string TrashRoot,
    int RetentionDays)
{
    public static RecycleConfig For(Site site, Settings? settings = null)
    {
        // With no settings passed, the app-wide App.Settings feed the effective options.
        var opts = SiteOptions.Effective(site, settings ?? App.Settings);
        var root = RemotePath.Normalize(string.IsNullOrWhiteSpace(site.RemotePath) ? "/" : site.RemotePath);
        // A leading slash makes the recycle folder absolute; any other value is resolved under the
        // site root.
        var trash = opts.RecycleDir.StartsWith('/') ? RemotePath.Normalize(opts.RecycleDir) : RemotePath.Combine(root, opts.RecycleDir);
        return new RecycleConfig(opts.RecycleEnabled, opts.RecycleOnOverwrite, root, RemotePath.Normalize(trash), opts.RecycleRetentionDays);
    }
}

/// <summary>One listed remote-trash pair.</summary>
public sealed record TrashEntry(
    string Stamp,
    string Rel,
    string TrashPath,
    string OriginalPath,
    bool IsDirectory,
    long Size,
    DateTime? Modified);
