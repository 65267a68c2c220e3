/*
 * A labelled source enumerates its items asynchronously, taking a warn callback for messages, then
 * opens each item as a Stream.
 */
using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Vault;

public interface IVaultSource
{
    string Label { get; }
    IAsyncEnumerable<SourceItem> EnumerateAsync(Action<string> warn, CancellationToken ct);
    Task<Stream> OpenAsync(SourceItem item, CancellationToken ct);
}
