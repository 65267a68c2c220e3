/*
 * Copies modification times between matching local and remote files. IsCandidate selects pairs,
 * ApplyRemoteAsync writes times to the remote side through IRemoteClient, and ApplyLocal writes
 * times to files under a local root. Both apply methods count outcomes into a Result and keep at
 * most MaxKeptMessages error texts, while the counters keep growing past that limit. Cancellation
 * is checked before each item and propagates instead of being counted.
 */
using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Tarih eşitleme: aynı dosyaların tarihini hedef tarafa yazar.</summary>
public static class TimestampSync
{
    /// <summary>Yerel/uzak boyutu bire bir eşleşirse, iki taraf da varsa ve tarihleri <see cref="SyncCompare.TimeTolerance"/>
    /// toleransı dışındaysa aday: kaynak tarafın tarihi hedef tarafa yazılsın.</summary>
    public static bool IsCandidate(long localSize, DateTime? localTime, long remoteSize, DateTime? remoteTime)
    {
        // Equal sizes are required, and a missing time on either side rules the pair out.
        if (localSize != remoteSize || localTime is null || remoteTime is null) return false;
        // Duration makes the check symmetric: local 10:00:05 against remote 10:00:00 gives 5 s, a
        // candidate only if TimeTolerance is under 5 s.
        return (localTime.Value - remoteTime.Value).Duration() > SyncCompare.TimeTolerance;
    }

    /// <summary>
    /// Caps only the Errors list; the counters are not limited.
    /// </summary>
    private const int MaxKeptMessages = 50;

    /// <summary>Aday yerel dosyaların tarihini uzak konumlara yazar; desteklememe ayrı sayılır, arayüz iş parçacığını kullanmaz.</summary>
    public static async Task<Result> ApplyRemoteAsync(IRemoteClient c, IEnumerable<(string Path, DateTime Modified)> items,
        IProgress<int>? progress, CancellationToken ct)
    {
        var r = new Result();
        foreach (var (path, modified) in items)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A false result means the server did not apply the time, which is counted as
                // Unsupported rather than Failed.
                if (await c.SetModifiedTimeAsync(path, modified, ct).ConfigureAwait(false))
                { r.Done++; }
                else
                {
                    r.Unsupported++;
                    if (r.Errors.Count < MaxKeptMessages)
                        r.Errors.Add($"{path}: {L10n.T("sunucu tarih ayarlamayı desteklemiyor ya da reddetti")}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other exception counts as Failed, and its text goes through
                // SessionSecretMask.UserMessage.
                r.Failed++;
                if (r.Errors.Count < MaxKeptMessages) r.Errors.Add($"{path}: {SessionSecretMask.UserMessage(ex)}");
            }
            // Reports the number of items handled so far, including unsupported and failed ones,
            // after each item.
            progress?.Report(r.Done + r.Unsupported + r.Failed);
        }
        return r;
    }

    /// <summary>Aday uzak dosyaların tarihini yerel konuma yazar; kök dışı/bozuk adlar hata sayılır.</summary>
    public static Result ApplyLocal(string localRoot, IEnumerable<(string Path, DateTime Modified)> items,
        CancellationToken ct)
    {
        var r = new Result();
        foreach (var (path, modified) in items)
        {
            ct.ThrowIfCancellationRequested();
            // A null result or a missing file counts as Failed; when validation gives no reason,
            // the fallback text is stored.
            var full = LocalPathSafety.Validate(localRoot, path, out var why);
            if (full is null || !File.Exists(full))
            {
                r.Failed++;
                if (r.Errors.Count < MaxKeptMessages) r.Errors.Add($"{path}: {why ?? L10n.T("dosya yok")}");
                continue;
            }
            // Done grows only after SetLastWriteTime returns, and this path has no Unsupported
            // outcome.
            try { File.SetLastWriteTime(full, modified); r.Done++; }
            catch (Exception ex)
            {
                r.Failed++;
                if (r.Errors.Count < MaxKeptMessages) r.Errors.Add($"{path}: {SessionSecretMask.UserMessage(ex)}");
            }
        }
        return r;
    }

    public sealed class Result
    {
        /// <summary>
        /// Public fields, so the apply loops increment them in place.
        /// </summary>
        public int Done, Unsupported, Failed;
        public List<string> Errors { get; } = [];
        /// <summary>
        /// Formats the three counters only; Errors is not part of the summary.
        /// </summary>
        public string Summary() => string.Format(
            L10n.T("{0} dosyanın tarihi eşitlendi, {1} desteklenmedi, {2} hata."), Done, Unsupported, Failed);
    }
}
