/*
 * Types for the command-line sync. A plan holds every sync action and the directories to create,
 * and exposes filtered views of the actions by kind. Conn wraps one site's remote client. On a
 * transient fault it disposes that client, waits a backoff, reconnects and reapplies the
 * strict-upload setting before retrying. Its destructive path also runs the work under a chain
 * fence. A wrapping client records chmod calls instead of sending them, and a probe record carries
 * what a presence check found.
 */
using System.Runtime.CompilerServices;
using ObnoTra;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using CL = ObnoTra.Services.L10n;

namespace ObnoTra.Cli;

public static partial class Cli
{
    internal sealed partial class SyncPlan
    {
        /// <summary>
        /// Acts holds every action. Transfers, Deletes and Times are lazy filters over it that run
        /// again on each enumeration, so actions added later show up in them.
        /// </summary>
        public readonly List<SyncAct> Acts = [];
        public readonly List<string> MakeDirs = [];

        /// <summary>
        /// Add and Change both count as transfers. Delete, Time and any other kind are left out.
        /// </summary>
        public IEnumerable<SyncAct> Transfers => Acts.Where(a =>
            a.Kind is ActKind.Add or ActKind.Change);

        public IEnumerable<SyncAct> Deletes => Acts.Where(a => a.Kind == ActKind.Delete);
        public IEnumerable<SyncAct> Times => Acts.Where(a => a.Kind == ActKind.Time);

        public TreeScan Local = new();
        public TreeScan Remote = new();
    }

    internal sealed class ExecResult
    {
        /// <summary>
        /// Counts of actions that finished and that failed. Both start at zero.
        /// </summary>
        public int Done, Failed;
    }

    /// <summary>
    /// Known host keys and certificates, each keyed by a string, plus a list of strict host keys.
    /// Every collection starts empty rather than null.
    /// </summary>
    private sealed class Known
    {
        public Dictionary<string, string> HostKeys { get; set; } = [];
        public Dictionary<string, string> Certificates { get; set; } = [];
        public List<string> StrictHostKeys { get; set; } = [];
    }

    /// <summary>A connection to one site.
    /// When an operation hits a transient fault
    /// the connection is re-established and the
    /// operation retried.
    /// </summary>
    internal sealed class Conn : IAsyncDisposable
    {
        private readonly Site _site;
        /// <summary>
        /// Worked out once in the constructor from the site and the app settings. The retry count
        /// and delay therefore stay fixed across reconnects.
        /// </summary>
        private readonly EffectiveSiteOptions _eff;
        private readonly bool _strict;
        /// <summary>
        /// The retry loops replace this after each reconnect, so a reference taken earlier may
        /// point to a disposed client.
        /// </summary>
        public IRemoteClient Client { get; private set; }

        /// <summary>The site this connection was opened
        /// for.
        /// </summary>
        public Site Site {
            get {
                return _site;
            }
        }

        /// <summary>How the last upload reached its
        /// name, as reported by the safe uploader. Null
        /// when the backend has no uploader.
        /// </summary>
        public string LastUploadRoute {
            get {
                // Unwrap walks past wrappers to the terminal client. After a reconnect, the route
                // comes from the new client, not from the one that did an earlier upload.
                return RemoteClientChain.Unwrap(Client) is
                    ISafeUploadControl safe
                        ? safe.LastUploadRoute
                        : null;
            }
        }

        private Conn(Site site, IRemoteClient client, bool strict)
        {
            _site = site;
            Client = client;
            _eff = SiteOptions.Effective(site, App.Settings);
            _strict = strict;
            // Applied here as well as after each reconnect, so the very first client also gets
            // strict uploads.
            Apply(client);
        }

        public static async Task<Conn> OpenAsync(
            Site site, CancellationToken ct,
            bool strictSafeUpload = false)
        {
            // Connects before the Conn exists, so a connect failure propagates and no Conn is
            // built.
            var client = await ConnectAsync(site, ct);
            return new Conn(site, client, strictSafeUpload);
        }

        /// <summary>Turns on strict safe uploads when this
        /// connection was opened strict; otherwise the
        /// uploader default is left alone.
        /// </summary>
        private void Apply(IRemoteClient c)
        {
            if (!_strict)
                return;

            // Walk past the wrapping clients to reach
            // the terminal client that owns safe uploads.
            if (RemoteClientChain.Unwrap(c) is ISafeUploadControl safe)
                safe.StrictSafeUpload = true;
        }

        /// <summary>
        /// Retries op up to RetryAttempts extra times, and attempt counts those retries. With
        /// RetryAttempts = 2, failures at attempt 0 and 1 each reconnect, and a third failure fails
        /// the filter (2 &lt; 2), so the exception escapes after three tries in all.
        /// </summary>
        public async Task RunAsync(
            Func<IRemoteClient, Task> op, CancellationToken ct)
        {
            var attempt = 0;
            for (;;)
            {
                try
                {
                    await op(Client).ConfigureAwait(false);
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown ahead of the filtered catch, so a cancellation is never retried,
                    // even if IsTransient would accept it.
                    throw;
                }
                catch (Exception e)
                    when (attempt < _eff.RetryAttempts && RetryPolicy.IsTransient(e))
                {
                    Log(LogLevel.Warn, string.Format(
                        L10n.T("Geçici hata ({0}); yeniden bağlanılıp {1}. deneme yapılacak."),
                        e.Message, attempt + 1));

                    // The old client may already be broken, so a failed dispose is swallowed and
                    // must not stop the reconnect.
                    try
                    {
                        await Client.DisposeAsync().ConfigureAwait(false);
                    }
                    catch { }

                    // Backoff receives attempt + 1, so the first retry asks for step 1. The wait
                    // honours ct, so a cancellation during the delay throws out of the loop.
                    await Task.Delay(
                            RetryPolicy.Backoff(attempt + 1,
                                _eff.RetryDelaySec), ct)
                        .ConfigureAwait(false);

                    // A failed reconnect throws out of the catch block and ends the loop with no
                    // further tries.
                    Client = await ConnectAsync(_site, ct).ConfigureAwait(false);
                    // The new client starts with the uploader default, so strict mode has to be
                    // set on it again.
                    Apply(Client);
                }

                // Reached only after a handled failure, because success breaks out first.
                attempt++;
            }
        }

        /// <summary>Runs a write or delete
        /// under a chain fence over
        /// <paramref name="targets"/> below
        /// <paramref name="root"/>. A connection change
        /// or a transient fault reconnects and retries;
        /// a chain refusal escapes untouched.
        /// </summary>
        public async Task DestructiveAsync(string root,
            IReadOnlyList<string> targets,
            Func<IRemoteClient, CancellationToken, Task> op,
            CancellationToken ct, StrongBox<bool> newTail = null)
        {
            // Same retry shape as RunAsync, but ConnectionChangedException also triggers a
            // reconnect. Each try fences with the current Client and the same root, targets and
            // newTail.
            var attempt = 0;
            for (;;)
            {
                try
                {
                    // FencedWrite.RunAsync is handed both the chain walk and op, and the walk
                    // lambda uses the client it passes in.
                    await FencedWrite.RunAsync(Client,
                            (cl, t) => FencedWrite.WalkChainAsync(cl, root, targets, t, newTail),
                            op, ct)
                        .ConfigureAwait(false);
                    break;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (RemoteChainRejectedException)
                {
                    // A chain refusal is rethrown before the general catch, so it is never
                    // retried, even if IsTransient would accept it.
                    throw;
                }
                catch (Exception e)
                    when (attempt < _eff.RetryAttempts &&
                          (e is ConnectionChangedException ||
                           RetryPolicy.IsTransient(e)))
                {
                    Log(LogLevel.Warn, string.Format(
                        L10n.T("Geçici hata ({0}); yeniden bağlanılıp {1}. deneme yapılacak."),
                        e.Message, attempt + 1));

                    try
                    {
                        await Client.DisposeAsync().ConfigureAwait(false);
                    }
                    catch { }

                    await Task.Delay(
                            RetryPolicy.Backoff(attempt + 1,
                                _eff.RetryDelaySec), ct)
                        .ConfigureAwait(false);

                    Client = await ConnectAsync(_site, ct).ConfigureAwait(false);
                    Apply(Client);
                }

                attempt++;
            }
        }

        /// <summary>
        /// Disposes only the current client. Clients replaced earlier were disposed during their
        /// retry.
        /// </summary>
        public ValueTask DisposeAsync() => Client.DisposeAsync();
    }

    /// <summary>A client that records
    /// ChmodAsync calls as (path, mode) pairs and
    /// never delegates the wire call.
    /// </summary>
    internal sealed class RecordingChmodClient
        : IRemoteClient, IWrappedClient
    {
        /// <summary>
        /// Recorded starts empty and only ChmodAsync adds to it.
        /// </summary>
        public RecordingChmodClient(IRemoteClient inner)
        {
            Inner = inner;
            Recorded = [];
        }

        public IRemoteClient Inner { get; }

        public List<(string Path, int Mode)> Recorded
        {
            get;
        }

        /// <summary>
        /// Handlers attached through the wrapper are attached to the inner client, so they receive
        /// the inner client's messages.
        /// </summary>
        public event Action<LogLevel, string> Log
        {
            add => Inner.Log += value;
            remove => Inner.Log -= value;
        }

        public bool IsConnected => Inner.IsConnected;

        public string ServerBanner => Inner.ServerBanner;

        public Task ConnectAsync(CancellationToken ct) =>
            Inner.ConnectAsync(ct);

        public Task DisconnectAsync() => Inner.DisconnectAsync();

        public Task<string> GetWorkingDirectoryAsync(
            CancellationToken ct) =>
            Inner.GetWorkingDirectoryAsync(ct);

        public Task<IReadOnlyList<RemoteEntry>> ListAsync(
            string path, CancellationToken ct) =>
            Inner.ListAsync(path, ct);

        public Task DownloadAsync(string r, string l,
                IProgress<TransferProgress> p, CancellationToken ct,
                bool resume = false) =>
            Inner.DownloadAsync(r, l, p, ct, resume);

        public Task UploadAsync(string l, string r,
                IProgress<TransferProgress> p, CancellationToken ct,
                bool resume = false) =>
            Inner.UploadAsync(l, r, p, ct, resume);

        public Task CreateDirectoryAsync(string path,
            CancellationToken ct) =>
            Inner.CreateDirectoryAsync(path, ct);

        public Task DeleteFileAsync(string path,
            CancellationToken ct) =>
            Inner.DeleteFileAsync(path, ct);

        public Task DeleteDirectoryAsync(string path,
            CancellationToken ct) =>
            Inner.DeleteDirectoryAsync(path, ct);

        public Task RemoveEmptyDirectoryAsync(
                string path, CancellationToken ct) =>
            Inner.RemoveEmptyDirectoryAsync(path, ct);

        public Task RenameAsync(string f, string t,
            CancellationToken ct) =>
            Inner.RenameAsync(f, t, ct);

        public Task ChmodAsync(string path, int mode,
            CancellationToken ct)
        {
            // Each call is appended in order, duplicates included. Nothing is sent, and the call
            // completes at once.
            Recorded.Add((path, mode));
            return Task.CompletedTask;
        }

        public Task<bool> SetModifiedTimeAsync(string path,
            DateTime t, CancellationToken ct) =>
            Inner.SetModifiedTimeAsync(path, t, ct);

        public Task<bool> FileExistsAsync(string path,
            CancellationToken ct) =>
            Inner.FileExistsAsync(path, ct);

        public Task<long> GetFileSizeAsync(string path,
            CancellationToken ct) =>
            Inner.GetFileSizeAsync(path, ct);

        public Task<string> ExecuteRawAsync(string command,
            CancellationToken ct) =>
            Inner.ExecuteRawAsync(command, ct);

        public Task<(string Algorithm, string Value)?> TryGetChecksumAsync(
                string path, CancellationToken ct) =>
            Inner.TryGetChecksumAsync(path, ct);

        public Task<Stream> OpenReadAsync(
                string path, long offset, CancellationToken ct) =>
            Inner.OpenReadAsync(path, offset, ct);

        /// <summary>
        /// Disposing the wrapper leaves Inner open. Closing it is left to whoever created it.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>What a presence probe found at a
    /// remote path, with the entry seen and a
    /// reason.
    /// </summary>
    internal sealed record Probe(
        Presence State,
        RemoteEntry Entry,
        string Why)
    {
        /// <summary>
        /// A State other than Exists or Absent makes both properties false.
        /// </summary>
        public bool Exists => State == Presence.Exists;
        public bool Absent => State == Presence.Absent;
    }
}
