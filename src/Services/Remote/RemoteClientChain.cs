namespace ObnoTra.Services.Remote;

/// <summary>
/// Walking down the remote client wrapper chain (ReconnectingClient, NavNotifyClient...).
/// Feature-specific probes (symlink, checksum, recursive delete, mode/owner change...) need to see the real protocol client
/// through these wrappers.
/// </summary>
public static class RemoteClientChain
{
    /// <summary>
    /// Caps the walk so a cyclic chain cannot loop forever. After 16 steps Unwrap returns whatever
    /// it reached, which may still be a wrapper.
    /// </summary>
    private const int MaxWalk = 16;

    /// <summary>Traverses <see cref="IWrappedClient.Inner"/> to the bottom, returning the first non-wrapper.</summary>
    public static IRemoteClient Unwrap(IRemoteClient c)
    {
        for (int i = 0; i < MaxWalk && c is IWrappedClient w; i++)
            c = w.Inner;
        return c;
    }

    /// <summary>
    /// Finds the <see cref="ReconnectingClient"/> wrapper in the chain. If not found (e.g. bootstrap connection or
    /// wrapped by NavNotifyClient) returns null — caller then uses client directly.
    /// </summary>
    public static ReconnectingClient? FirstReconnecting(IRemoteClient c)
    {
        for (int i = 0; i < MaxWalk; i++)
        {
            // Tested before the wrapper check because ReconnectingClient is itself a wrapper.
            if (c is ReconnectingClient rc) return rc;
            if (c is not IWrappedClient w) break;
            c = w.Inner;
        }
        return null;
    }

    /// <summary>
    /// Comprehensive listing (including symlinks that don't pass the filters of the ListAsync contract) if the protocol client supports it
    /// (<see cref="IAllEntriesListing"/> lives on the Ftp/Sftp client, not through the wrappers); otherwise
    /// falls back to <see cref="IRemoteClient.ListAsync"/>.
    /// </summary>
    public static Task<IReadOnlyList<RemoteEntry>> ListAllAsync(IRemoteClient c, string path, CancellationToken ct)
    {
        // The capability is checked on the bottom client, since the wrappers do not implement
        // IAllEntriesListing.
        if (Unwrap(c) is not IAllEntriesListing) return c.ListAsync(path, ct);
        // Through ReconnectingClient, so the call waits for a reconnect in progress
        // (ListAsync itself goes through ReadInnerAsync; this path would otherwise bypass it).
        if (c is ReconnectingClient rc)
            return rc.ReadInnerAsync((inner, t) => ((IAllEntriesListing)Unwrap(inner)).ListAllAsync(path, t), ct);
        // Only c itself is tested for ReconnectingClient; otherwise the call goes straight to the
        // protocol client.
        return ((IAllEntriesListing)Unwrap(c)).ListAllAsync(path, ct);
    }

    /// <summary>
    /// The NavNotifyClient wrapper in a chain (or null). Used to derive its server key and invalidate the
    /// listing cache after write operations done through Unwrap (symlinks/owner/permissions).
    /// </summary>
    internal static NavNotifyClient? Notifier(IRemoteClient c)
    {
        for (int i = 0; i < MaxWalk; i++)
        {
            if (c is NavNotifyClient n) return n;
            // Reaching a non-wrapper ends the search with no notifier.
            if (c is IWrappedClient w) c = w.Inner; else return null;
        }
        return null;
    }
}
