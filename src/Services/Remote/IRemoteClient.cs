/*
 * Defines the asynchronous remote file client contract, plus optional capability interfaces a
 * client may also implement. These cover full listings, symlink and owner changes, hidden-name
 * listings, safe-upload control and stream downloads. The internal interfaces cover connection
 * fencing, reconnect hints and wrapping, where Inner exposes the wrapped client. Keeping optional
 * features in separate interfaces lets a client support only some of them.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FluentFTP;

namespace ObnoTra.Services.Remote;

internal interface IConnectionFence
{
    long ConnectionGeneration { get; }
    Task EnsureReadyAsync(CancellationToken ct);

    /// <summary>
    /// Takes the generation value the caller expects, together with an operation that receives the
    /// client and a cancellation token.
    /// </summary>
    Task WriteIfGenerationAsync(long expected, Func<IRemoteClient, CancellationToken, Task> op, CancellationToken ct);
}

public interface IRemoteClient : IAsyncDisposable
{
    /// <summary>
    /// Subscribers receive each message with its level.
    /// </summary>
    event Action<LogLevel, string>? Log;
    bool IsConnected { get; }

    /// <summary>FTP karşılama satırı (220); SFTP için boş.</summary>
    string? ServerBanner { get; }

    Task ConnectAsync(CancellationToken ct);
    Task DisconnectAsync();

    Task<string> GetWorkingDirectoryAsync(CancellationToken ct);
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct);

    /// <summary>
    /// resume is optional and defaults to false, so the caller must request it explicitly for each
    /// transfer.
    /// </summary>
    Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false);
    Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false);

    Task CreateDirectoryAsync(string path, CancellationToken ct);

    /// <summary>Yalnızca dosya siler.</summary>
    Task DeleteFileAsync(string path, CancellationToken ct);

    /// <summary>Yalnızca klasör siler.</summary>
    Task DeleteDirectoryAsync(string path, CancellationToken ct);

    /// <summary>
    /// Declared separately from DeleteDirectoryAsync, so the two can behave differently.
    /// </summary>
    Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct);

    Task RenameAsync(string fromPath, string toPath, CancellationToken ct);

    Task ChmodAsync(string path, int mode, CancellationToken ct);

    /// <summary>
    /// The bool result gives callers a success flag in addition to task completion.
    /// </summary>
    Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct);

    Task<bool> FileExistsAsync(string path, CancellationToken ct);
    Task<long> GetFileSizeAsync(string path, CancellationToken ct);

    /// <summary>SITE XOWN vb. doğrudan sunucu komutu (yalnız FTP).</summary>
    Task<string> ExecuteRawAsync(string command, CancellationToken ct);

    /// <summary>Dosyanın sağlama toplamı.</summary>
    Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct);

    /// <summary>
    /// The offset lets reading start partway into the file.
    /// </summary>
    Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct);
}

public interface IAllEntriesListing
{
    Task<IReadOnlyList<RemoteEntry>> ListAllAsync(string path, CancellationToken ct);
}

public interface IRemoteExtras
{
    Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct);
    Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct);
    Task SetOwnerAsync(string path, string owner, string group, CancellationToken ct);
}

internal interface IReconnectHint
{
    bool NeedsReconnect { get; }
    void NoteFailure(Exception ex);

    /// <summary>
    /// Exposed next to NeedsReconnect and NoteFailure, so callers can compare epochs across
    /// connection attempts.
    /// </summary>
    long ConnectEpoch { get; }
}

internal interface IWrappedClient
{
    IRemoteClient Inner { get; }
}

public interface IHiddenListing
{
    Task<IReadOnlyList<string>> ListNamesWithHiddenAsync(string dir, CancellationToken ct);
}

public interface ISafeUploadControl
{
    /// <summary>
    /// StrictSafeUpload is settable, but LastUploadRoute can only be read.
    /// </summary>
    bool StrictSafeUpload { get; set; }
    string? LastUploadRoute { get; }
}

public interface ISafeUploadSwap
{
    bool SafeUploadActive(string remotePath);
}

public interface ISiteBound { Models.Site BoundSite { get; } }

public interface IStreamDownload
{
    /// <summary>
    /// Writes into a stream the caller supplies instead of a local path.
    /// </summary>
    Task DownloadToStreamAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress, CancellationToken ct);
}
