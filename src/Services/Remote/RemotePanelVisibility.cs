/*
 * Shows an entry if the effective site options show hidden files or if its name has no leading
 * dot.
 */
namespace ObnoTra.Services.Remote;

public static class RemotePanelVisibility
{
    public static bool Visible(RemoteEntry entry, ObnoTra.Models.Site site, Settings settings)
        => ObnoTra.Models.SiteOptions.Effective(site, settings).ShowHidden || !entry.Name.StartsWith('.');
}
