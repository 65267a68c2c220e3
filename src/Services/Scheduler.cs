using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Runs the scheduled tasks (App.Tasks) when they fall due. The main window starts it with its
/// log and stops it on close; RunNowAsync runs one task at once ("Şimdi çalıştır").
/// </summary>
public static class Scheduler
{
    /// <summary>Raised after a task has run, with its LastOk/LastMessage set and saved.</summary>
    public static event Action<ScheduledTask>? TaskFinished;

    private static Timer? _timer;
    private static CancellationTokenSource _cts = new();
    private static Action<LogLevel, string> _log = (_, _) => { };
    private static readonly HashSet<Guid> Running = new();

    /// <summary>Looks for due tasks every half minute, the first time shortly after start.</summary>
    public static void Start(Action<LogLevel, string> log)
    {
        _log = log;
        _timer ??= new Timer(_ => Tick(DateTime.Now), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
    }

    /// <summary>Stops the timer and cancels the tasks it is running.</summary>
    public static void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _cts.Cancel();
        _cts = new();
    }

    /// <summary>
    /// Due once today's time (TodayScheduled) has come and the task has not run since. A time
    /// missed earlier today, while the program was closed, is caught up once.
    /// </summary>
    internal static bool IsDue(ScheduledTask t, DateTime now) =>
        t.TodayScheduled(now) is { } at && at <= now && !(t.LastRun >= at);

    private static void Tick(DateTime now)
    {
        foreach (var t in App.Tasks.Tasks.ToList())
            if (IsDue(t, now)) _ = RunNowAsync(t);
    }

    /// <summary>
    /// Runs the task unless it is running already, then records the result on it (LastRun,
    /// LastOk, LastMessage: the last warning or error line) and saves the tasks.
    /// </summary>
    public static async Task<bool> RunNowAsync(ScheduledTask t)
    {
        lock (Running) if (!Running.Add(t.Id)) return false;
        try
        {
            // Stamped first, so the next tick does not start it again while it runs.
            t.LastRun = DateTime.Now;
            string? last = null;
            var ok = await TaskRunner.RunAsync(t, (level, m) =>
            {
                if (level >= LogLevel.Warn) last = m;
                _log(level, m);
            }, Guid.NewGuid(), _cts.Token).ConfigureAwait(false);
            t.LastOk = ok;
            t.LastMessage = ok ? "" : (last ?? t.PreflightMessage ?? "").Trim();
            t.LastFailureSeen = ok;
            App.Tasks.Save();
            TaskFinished?.Invoke(t);
            return ok;
        }
        finally
        {
            lock (Running) Running.Remove(t.Id);
        }
    }
}
