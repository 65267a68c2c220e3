using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Retries ONLY the actual dial. The caller's cleanup runs before each retry,
/// so the failed attempt's partially-built client is never left connected
/// while a second one is dialled. An authentication rejection propagates
/// immediately: a retry cannot turn a wrong password into a right one, and
/// retrying an account lockout only makes it worse.
/// </summary>
public static class ConnectRetry
{
    /// <summary>
    /// A fixed pause between attempts, with no backoff.
    /// </summary>
    internal static TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(2);

    // Per-session override of the connection-retry count; null uses the
    // built-in default at connect time.
    public interface ITunable
    {
        int? ConnectRetriesOverride { get; set; }
    }

    /// <summary>
    /// Walks the inner-exception chain, so an auth failure wrapped in another exception still
    /// counts.
    /// </summary>
    public static bool IsAuthError(Exception ex)
    {
        // Matched by type name, so no reference to those exception types is needed.
        for (var x = ex; x != null; x = x.InnerException)
        {
            var name = x.GetType().Name;
            if (name == "FtpAuthenticationException"
                || name == "SshAuthenticationException"
                || name == "SshPassPhraseNullOrEmptyException"
                || x is SftpPassphraseException) return true;
        }
        return false;
    }

    // true = retry. Authentication errors never retry, even when their
    // message looks transient; everything else follows RetryPolicy.IsTransient.
    public static bool IsRetryable(Exception ex) => !IsAuthError(ex) && RetryPolicy.IsTransient(ex);

    public static async Task RunAsync(int retries, Func<Task> attempt, Func<Task>? cleanup,
        Action<LogLevel, string>? log, CancellationToken ct)
    {
        // retries counts extra attempts. A value of 2 means up to 3 dials with two 2 s pauses; a
        // negative value means one dial.
        retries = Math.Max(0, retries);
        for (var i = 0; ; i++)
        {
            // The last attempt, a cancelled call and a non-retryable error skip the first filter.
            // They are rethrown unless the second filter matches.
            try { await attempt().ConfigureAwait(false); return; }
            catch (Exception ex) when (i < retries && !ct.IsCancellationRequested
                && IsRetryable(ex))
            {
                log?.Invoke(LogLevel.Info,
                    string.Format(L10n.T("Bağlanılamadı: {0} — {1:0.#} sn sonra yeniden denenecek ({2}/{3})."),
                        ex.Message, Delay.TotalSeconds, i + 1, retries));
                if (cleanup != null)
                {
                    // A failing cleanup is ignored so it cannot stop the retry.
                    try { await cleanup().ConfigureAwait(false); } catch { }
                }
            }
            // A failure after the caller cancelled surfaces as cancellation.
            catch (Exception ex) when (ex is not OperationCanceledException
                && ct.IsCancellationRequested)
            {
                // Reached only for non-retryable or final failures; an OperationCanceledException
                // passes through unchanged.
                throw new OperationCanceledException(ct);
            }
            // Cleanup has already run by this point; cancelling during this wait throws
            // TaskCanceledException.
            await Task.Delay(Delay, ct).ConfigureAwait(false);
        }
    }
}
