using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Wraps a remote client and transparently heals a dead control connection.
/// Without it, every screen that touches the server stays broken after a
/// dropped connection until the program is restarted.
///
/// Healing is generation-counted: each successful (re)connect advances the
/// generation. Anything that observed an older generation knows its view of
/// the server may be stale.
/// </summary>
public sealed class ReconnectingClient : IRemoteClient, IAsyncDisposable, IWrappedClient, IConnectionFence
{
    /// <summary>
    /// Advances on every successful connect or reconnect. <see cref="ConnectionGeneration"/>
    /// adds the inner chain's <see cref="IReconnectHint.ConnectEpoch"/> to it,
    /// so a reconnect made further down the chain also counts.
    /// </summary>
    private long _generation;

    private readonly IRemoteClient _inner;

    private readonly SemaphoreSlim _reconnectLock = new(1, 1);

    private int _reconnects;
    private volatile bool _disposed;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Two connects here (generation 2) plus an inner epoch of 3 give 5, so a reconnect at either
    /// level changes the value a caller compared against.
    /// </summary>
    public long ConnectionGeneration =>
        Interlocked.Read(ref _generation) + InnerEpoch;

    private long InnerEpoch =>
        RemoteClientChain.Unwrap(_inner) is global::ObnoTra.Services.Remote.IReconnectHint h ?
            h.ConnectEpoch : 0;

    Task IConnectionFence.EnsureReadyAsync(CancellationToken ct) => EnsureConnectedAsync(ct);

    async Task IConnectionFence.WriteIfGenerationAsync(
        long expected, Func<IRemoteClient, CancellationToken, Task> op,
        CancellationToken ct)
    {
        // Refused before anything is sent: a reconnect since the caller's check means its view of
        // the server may be stale, and an unhealthy link refuses too.
        if (!Healthy || ConnectionGeneration != expected)
            throw new ConnectionChangedException(
                L10n.T("Bağlantı son denetimden sonra yenilendi; işlem gönderilmedi, yeniden denetlenecek."));
        try
        {
            // Calls the inner client directly, not through EnsureConnectedAsync, because a
            // reconnect here would advance the generation the caller just matched.
            await op(_inner, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Note(ex))
        {
            throw;
        }
    }

    public int ReconnectCount => Volatile.Read(ref _reconnects);

    // The chain beneath this layer.
    internal IRemoteClient Inner => _inner;

    IRemoteClient IWrappedClient.Inner => _inner;

    public ReconnectingClient(IRemoteClient inner)
    {
        _inner = inner;
        // Forward the inner client's log.
        _inner.Log += (l, m) => Log?.Invoke(l, m);
    }
    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _inner.IsConnected;
    // Delegates to the inner client so FTPS probing still detects the TLS level.
    public string? ServerBanner => _inner.ServerBanner;

/// <summary>Fires after a transparent reconnect.</summary>
    public event Action? Reconnected;

    // A connect proved the link alive — advance the generation.
    public async Task ConnectAsync(CancellationToken ct)
    {
        await _inner.ConnectAsync(ct).ConfigureAwait(false);
        // Advances only after the inner connect succeeds; a failed connect leaves the generation
        // unchanged.
        Interlocked.Increment(ref _generation);
    }

    public Task DisconnectAsync() => _inner.DisconnectAsync();

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        try
        {
            await _inner.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Inside finally so the lock is disposed even when the inner dispose throws.
            try { _reconnectLock.Dispose(); } catch { }
        }
    }

/// <summary>
    /// Reports a failure to the inner chain's reconnect hint, if it has one.
    /// Always returns true so it can be used inside an exception filter
    /// without catching anything.
    /// </summary>
    private bool Note(Exception ex)
    {
        try
        {
            (RemoteClientChain.Unwrap(_inner) as IReconnectHint)?.NoteFailure(ex);
        }
        catch { }
        return true;
    }

    private bool Stale =>
        RemoteClientChain.Unwrap(_inner) is global::ObnoTra.Services.Remote.IReconnectHint h && h.NeedsReconnect;

    private bool Healthy => _inner.IsConnected && !Stale;

    /// <summary>Sunucuya bağlı değilse (kopmuşsa ya da hiç bağlanılmadıysa) yeniden bağlanır; her çağrı öncesi garanti için.</summary>
    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Lock-free fast path; when disabled or disposed, a dead link is left as is and the call
        // fails in the inner client.
        if (!Enabled || _disposed || Healthy) return;

        // Dispose disposes the lock; a waiter then gets ObjectDisposedException.
        try { await _reconnectLock.WaitAsync(ct).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return; }

        bool held = true;
        try
        {
            if (_disposed || Healthy) return; // another op reconnected while we waited
            Log?.Invoke(LogLevel.Warn, L10n.T("Bağlantı kopmuş; yeniden bağlanılıyor..."));
            // The old client may still have a half-dead socket; tear it down first.
            try { await _inner.DisconnectAsync().ConfigureAwait(false); } catch { }
            // If this throws, neither counter advances and the exception reaches the caller;
            // finally still releases the lock.
            await _inner.ConnectAsync(ct).ConfigureAwait(false);
            // Advanced before Reconnected fires, so handlers already see the new generation.
            Interlocked.Increment(ref _generation);
            Interlocked.Increment(ref _reconnects);
            // A throwing handler must not turn a successful reconnect into a failure.
            try { Reconnected?.Invoke(); } catch { }
            Log?.Invoke(LogLevel.Info, L10n.T("Yeniden bağlanıldı."));
        }
        finally
        {
            if (held)
            {
                // DisposeAsync may have disposed the lock while this reconnect ran.
                try { _reconnectLock.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    // --- IRemoteClient delegations, each guarded ---

/// <summary>
    /// One wrapped read: reconnect if needed, then one retry on a transient
    /// failure over a fresh connection.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<CancellationToken, Task<T>> op, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try
        {
            return await op(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Note(ex) && Enabled && !ct.IsCancellationRequested && RetryPolicy.IsTransient(ex))
        { /* repeatable read: retry exactly once on a fresh connection */ }
        // Second and last attempt: a failure here propagates, so a read runs at most twice.
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try { return await op(ct).ConfigureAwait(false); } catch (Exception ex) when (Note(ex)) { throw; }
    }

    /// <summary>
    /// One wrapped MUTATION (create/delete/rename/chmod): reconnect if needed,
    /// then attempt exactly ONCE — a write that failed after it may already have
    /// landed must NOT be retried (it could apply twice).
    /// </summary>
    private async Task WriteAsync(Func<CancellationToken, Task> op, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try { await op(ct).ConfigureAwait(false); } catch (Exception ex) when (Note(ex)) { throw; }
    }
    // --- generation-aware variants ---

    /// <summary>
    /// One wrapped READ against the CURRENT inner client. Same ensure/retry/note
    /// rule as <see cref="ReadAsync{T}" />.
    /// </summary>
    internal Task<T> ReadInnerAsync<T>(Func<IRemoteClient, CancellationToken, Task<T>> op,
        CancellationToken ct) => ReadAsync(c => op(_inner, c), ct);

    /// <summary>
    /// One wrapped mutation against the CURRENT inner client, gated on the
    /// generation the caller's test was made against: a reconnect that landed
    /// between the test and the send fails here BEFORE we touch the socket.
    /// </summary>
    internal async Task WriteInnerIfGenerationAsync(long expected,
        Func<IRemoteClient, CancellationToken, Task> op, CancellationToken ct)
    {
        // Same gate as the fence: refused before the socket is touched.
        if (!Healthy || ConnectionGeneration != expected)
            throw new ConnectionChangedException(
                L10n.T("Bağlantı yenilendi ya da kopuk; işlem gönderilmedi. Listeyi yenileyip yeniden deneyin."));
        try { await op(_inner, ct).ConfigureAwait(false); }
        catch (Exception ex) when (Note(ex)) { throw; }
    }
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => ReadAsync(c => _inner.GetWorkingDirectoryAsync(c), ct);
    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct) => ReadAsync(c => _inner.ListAsync(path, c), ct);
    public Task<bool> FileExistsAsync(string path, CancellationToken ct) => ReadAsync(c => _inner.FileExistsAsync(path, c), ct);
    public Task<long> GetFileSizeAsync(string path, CancellationToken ct) => ReadAsync(c => _inner.GetFileSizeAsync(path, c), ct);
    public Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct) => ReadAsync(c => _inner.TryGetChecksumAsync(path, c), ct);
    public Task CreateDirectoryAsync(string path, CancellationToken ct) => WriteAsync(c => _inner.CreateDirectoryAsync(path, c), ct);
    public Task DeleteFileAsync(string path, CancellationToken ct) => WriteAsync(c => _inner.DeleteFileAsync(path, c), ct);
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => WriteAsync(c => _inner.DeleteDirectoryAsync(path, c), ct);
    public Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct) => WriteAsync(c => _inner.RemoveEmptyDirectoryAsync(path, c), ct);
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct) => WriteAsync(c => _inner.RenameAsync(fromPath, toPath, c), ct);
    public Task ChmodAsync(string path, int mode, CancellationToken ct) => WriteAsync(c => _inner.ChmodAsync(path, mode, c), ct);
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try { return await _inner.SetModifiedTimeAsync(path, localTime, ct).ConfigureAwait(false); }
        catch (Exception ex) when (Note(ex)) { throw; }
    }

    /// <summary>
    /// Attempted once, like a write, since a raw command may change server state.
    /// </summary>
    public async Task<string> ExecuteRawAsync(string command, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        try { return await _inner.ExecuteRawAsync(command, ct).ConfigureAwait(false); }
        catch (Exception ex) when (Note(ex)) { throw; }
    }

    // Transfers are not retried: a partial transfer may already have changed the target.
    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false) =>
        WriteAsync(c => _inner.DownloadAsync(remotePath, localPath, progress, c, resume), ct);
    public Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false) =>
        WriteAsync(c => _inner.UploadAsync(localPath, remotePath, progress, c, resume), ct);

    /// <summary>
    /// Only opening the stream is retried; reads from the returned stream are not wrapped.
    /// </summary>
    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct) => ReadAsync(c => _inner.OpenReadAsync(path, offset, c), ct);
}
