namespace ObnoTra.Services.Remote;

/// <summary>
/// A remote operation raced its own connection: the connection died while the
/// operation was running. Being an IOException, it is treated as a transient
/// failure rather than a file failure.
/// </summary>
public sealed class ConnectionChangedException : IOException
{
    public ConnectionChangedException(string message) : base(message) { }
}

/// <summary>
/// Finds the client's IConnectionFence, looking through IWrappedClient layers.
/// </summary>
public static class ConnectionFence
{
    // The fence may sit behind wrapper clients. The walk is bounded so a
    // cyclic wrapper chain cannot loop forever.
    private static IConnectionFence? Find(IRemoteClient c)
    {
        // After 16 layers, or at a client that wraps nothing, the client counts as unfenced.
        for (var i = 0; i < 16; i++)
        {
            if (c is IConnectionFence f) return f;
            if (c is not IWrappedClient wrapped) break;
            c = wrapped.Inner;
        }
        return null;
    }

    // Connect-and-capture: ensures the connection is ready and returns its
    // generation; 0 when the client has no fence.
    public static async Task<long> ReadyAsync(IRemoteClient c, CancellationToken ct)
    {
        var fence = Find(c);
        if (fence == null) return 0;
        await fence.EnsureReadyAsync(ct).ConfigureAwait(false);
        return fence.ConnectionGeneration;
    }

    /// <summary>
    /// Returns 0 for an unfenced client, the same value ReadyAsync returns.
    /// </summary>
    public static long Generation(IRemoteClient c) => Find(c)?.ConnectionGeneration ?? 0;

    // The generation counter is per client instance, so two clients may show
    // the same value. The owner marker tells them apart.
    internal static object? Owner(IRemoteClient c) => Find(c);

    // Write-side barrier: a fenced client runs op only for the given
    // connection generation; a client without a fence runs it directly.
    public static Task WriteAsync(IRemoteClient c, long generation,
        Func<IRemoteClient, CancellationToken, Task> op, CancellationToken ct)
    {
        var fence = Find(c);
        // Unfenced clients ignore the generation, so a 0 from ReadyAsync is accepted here.
        return fence != null ? fence.WriteIfGenerationAsync(generation, op, ct) : op(c, ct);
    }
}
