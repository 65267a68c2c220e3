/*
 * Builds the remote client for a site by choosing a protocol-specific core client, wrapping it in
 * NavNotifyClient keyed by the site, then applying TestWrap if set.
 */
using ObnoTra.Models;
namespace ObnoTra.Services.Remote;

public static class RemoteClientFactory
{
    /// <summary>Optional wrap applied around each freshly built client.</summary>
    internal static Func<IRemoteClient, IRemoteClient>? TestWrap { get; set; }

    public static IRemoteClient Create(Site site, string password)
    {
        IRemoteClient client = new NavNotifyClient(CreateCore(site, password), NavCacheRegistry.KeyOf(site));
        // A null TestWrap, or one that returns null, leaves the NavNotifyClient wrapper as the
        // result.
        return TestWrap?.Invoke(client) ?? client;
    }

    /// <summary>
    /// Any protocol not matched falls through to FtpRemoteClient; OneDrive and Box get a
    /// CloudTokenStore token instead of the password.
    /// </summary>
    private static IRemoteClient CreateCore(Site site, string password) => site.Protocol switch
    {
        Protocol.Sftp => new SftpRemoteClient(site, password),
        Protocol.WebDav or Protocol.Http => new WebDavRemoteClient(site, password),
        Protocol.S3 => new S3RemoteClient(site, password),
        Protocol.AzureBlob => new AzureBlobRemoteClient(site, password),
        Protocol.Dropbox => new DropboxRemoteClient(site, password),
        Protocol.OneDrive => new OneDriveRemoteClient(site, CloudTokenStore.Latest(site, password)),
        Protocol.Box => new BoxRemoteClient(site, CloudTokenStore.Latest(site, password)),
        _ => new FtpRemoteClient(site, password),
    };
}
