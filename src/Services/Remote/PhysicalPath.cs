namespace ObnoTra.Services.Remote;

/// <summary>
/// Asks the server where a folder really is. A folder listed under /a/b whose real path is not
/// the real path of /a joined with "b" is reached through a link the listing did not show, and a
/// tree walk must not descend into it.
/// </summary>
public static class PhysicalPath
{
    /// <summary>
    /// Ok when the client cannot report real paths (the link guard still runs), or when the
    /// folder's real path is its parent's real path plus its name. A real path the server cannot
    /// give, or a failed probe, is not Ok: the folder could not be verified. Cancellation
    /// propagates.
    /// </summary>
    public static async Task<(bool Ok, string Why)> VerifyAsync(IRemoteClient client, string path, CancellationToken ct)
    {
        if (RemoteClientChain.Unwrap(client) is not IPhysicalPathProbe probe) return (true, "");
        var normal = RemotePath.Normalize(path);
        if (normal == "/") return (true, "");
        string? real, parentReal;
        try
        {
            real = await probe.RealDirectoryPathAsync(normal, ct).ConfigureAwait(false);
            var parent = RemotePath.Parent(normal);
            // "/" is the server's own root; it needs no probe.
            parentReal = parent == "/" ? "/" : await probe.RealDirectoryPathAsync(parent, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, L10n.T("gerçek yol doğrulanamadı: ") + SessionSecretMask.MaskAll(ex.Message)); }
        if (real is null || parentReal is null) return (false, L10n.T("gerçek yol doğrulanamadı"));
        var expected = RemotePath.Combine(RemotePath.Normalize(parentReal), RemotePath.Name(normal));
        // Ordinal: a different case is a different place on a case-sensitive server.
        return string.Equals(RemotePath.Normalize(real), expected, StringComparison.Ordinal)
            ? (true, "")
            : (false, string.Format(L10n.T("gerçek yolu başka yerde: {0}"), RemotePath.Normalize(real)));
    }
}
