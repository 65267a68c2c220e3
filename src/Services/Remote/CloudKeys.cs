namespace ObnoTra.Services.Remote;

/// <summary>
/// The registered application ids of the OneDrive and Box integrations. No id is built in: they
/// come from the environment, as Dropbox's OBNOTRA_DROPBOX_APPKEY does. An empty id makes
/// CloudOAuth refuse the sign-in with its "not set" message.
/// </summary>
public static class CloudKeys
{
    public static string OneDriveId => Environment.GetEnvironmentVariable("OBNOTRA_ONEDRIVE_CLIENTID") ?? "";

    public static string BoxId => Environment.GetEnvironmentVariable("OBNOTRA_BOX_CLIENTID") ?? "";

    /// <summary>Box needs a client secret as well; empty is passed on as none.</summary>
    public static string BoxSecret => Environment.GetEnvironmentVariable("OBNOTRA_BOX_SECRET") ?? "";
}
