/*
 * Sits in the remote client chain as a pass-through that turns every mutating call into a cache
 * invalidation in NavCacheRegistry for a fixed server key. Reads and connection calls go straight
 * to the inner client. Uploads, file and directory changes, renames, chmod and timestamp changes
 * report their paths through Wrote once the inner call finishes, whether it succeeded or not. Raw
 * commands drop every cached listing for the key. NotifyingExtras routes symlink and owner changes
 * through the same Wrote, so writes made through the extras view invalidate the cache in the same
 * way.
 */
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Every remote client in the navigation chain: forwards each call to the inside and
/// reports when a write is performed (see <see cref="NavCacheRegistry"/>).
/// A single wrapper stays in the chain for the entire lifetime of the connection; the server key is fixed.
/// </summary>
public sealed class NavNotifyClient : IRemoteClient, IWrappedClient
{
    private readonly IRemoteClient _inner;
    private readonly string _key;

    public NavNotifyClient(IRemoteClient inner, string serverKey)
    {
        _inner = inner;
        _key = serverKey;
    }

    IRemoteClient IWrappedClient.Inner => _inner;
    internal string ServerKey => _key;

    /// <summary>
    /// NotifyWrite treats a null or empty path as an unknown change and clears all caches for the
    /// key.
    /// </summary>
    internal void Wrote(string path) => NavCacheRegistry.NotifyWrite(_key, path);

    /// <summary>
    /// Handlers are attached to the inner client's event directly; this wrapper keeps no subscriber
    /// list of its own.
    /// </summary>
    public event Action<LogLevel, string>? Log { add => _inner.Log += value; remove => _inner.Log -= value; }
    public bool IsConnected => _inner.IsConnected;
    public string ServerBanner => _inner.ServerBanner;

    public Task ConnectAsync(CancellationToken ct) => _inner.ConnectAsync(ct);
    public Task DisconnectAsync() => _inner.DisconnectAsync();
    public ValueTask DisposeAsync() => _inner.DisposeAsync();
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => _inner.GetWorkingDirectoryAsync(ct);
    /// <summary>
    /// Reads do not notify, so they leave cached listings untouched.
    /// </summary>
    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct) => _inner.ListAsync(path, ct);
    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress,
        CancellationToken ct, bool resume = false) => _inner.DownloadAsync(remotePath, localPath, progress, ct, resume);
    public Task<bool> FileExistsAsync(string path, CancellationToken ct) => _inner.FileExistsAsync(path, ct);
    public Task<long> GetFileSizeAsync(string path, CancellationToken ct) => _inner.GetFileSizeAsync(path, ct);
    public Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct) => _inner.TryGetChecksumAsync(path, ct);
    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct) => _inner.OpenReadAsync(path, offset, ct);

    /// <summary>
    /// Notification sits in finally so that a failed or cancelled write still invalidates every
    /// given path, since the server may have changed partway.
    /// </summary>
    private async Task W(Task op, params string[] paths)
    {
        try { await op.ConfigureAwait(false); }
        finally { foreach (var p in paths) Wrote(p); }
    }

    public Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress,
        CancellationToken ct, bool resume = false) => W(_inner.UploadAsync(localPath, remotePath, progress, ct, resume), remotePath);
    public Task CreateDirectoryAsync(string path, CancellationToken ct) => W(_inner.CreateDirectoryAsync(path, ct), path);
    public Task DeleteFileAsync(string path, CancellationToken ct) => W(_inner.DeleteFileAsync(path, ct), path);
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => W(_inner.DeleteDirectoryAsync(path, ct), path);
    public Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct) => W(_inner.RemoveEmptyDirectoryAsync(path, ct), path);
    /// <summary>
    /// Both paths are invalidated, which drops each one, what is under it and its ancestors, so
    /// both the old and the new parent listings are refetched.
    /// </summary>
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct) => W(_inner.RenameAsync(fromPath, toPath, ct), fromPath, toPath);
    public Task ChmodAsync(string path, int mode, CancellationToken ct) => W(_inner.ChmodAsync(path, mode, ct), path);

    /// <summary>
    /// Written out instead of using W because W returns a plain Task and this call must pass the
    /// inner bool through.
    /// </summary>
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
    {
        try { return await _inner.SetModifiedTimeAsync(path, localTime, ct).ConfigureAwait(false); }
        finally { Wrote(path); }
    }

    /// <summary>
    /// Raw protocol command: content unknown → everything cached for the server is invalidated.
    /// </summary>
    public async Task<string> ExecuteRawAsync(string command, CancellationToken ct)
    {
        // Clears every cache for the key after the command, on success or failure, because its
        // effect on the server cannot be inferred from the text.
        try { return await _inner.ExecuteRawAsync(command, ct).ConfigureAwait(false); }
        finally { NavCacheRegistry.NotifyUnknown(_key); }
    }
}

/// <summary>
/// The remote-extras view wrapped so that its mutations (symlink creation, chown/chgrp) notify the
/// navigation cache through the <see cref="NavNotifyClient"/>, just like writes through the client.
/// Reads are forwarded unchanged.
/// </summary>
internal sealed class NotifyingExtras : IRemoteExtras
{
    private readonly IRemoteExtras _inner;
    private readonly NavNotifyClient _n;

    public NotifyingExtras(IRemoteExtras inner, NavNotifyClient n)
    {
        _inner = inner;
        _n = n;
    }

    public Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct)
        => _inner.GetExtrasAsync(ct);

    /// <summary>
    /// Only linkPath is reported, so listings of the target's directory stay cached.
    /// </summary>
    public async Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct)
    {
        try
        {
            await _inner.CreateSymlinkAsync(target, linkPath, ct).ConfigureAwait(false);
        }
        finally { _n.Wrote(linkPath); }
    }

    public async Task SetOwnerAsync(string path, string? owner, string? group, CancellationToken ct)
    {
        try
        {
            await _inner.SetOwnerAsync(path, owner, group, ct).ConfigureAwait(false);
        }
        finally { _n.Wrote(path); }
    }
}
