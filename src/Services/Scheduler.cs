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

    public static void Start(Action<LogLevel, string> log) => throw new NotImplementedException();
    public static void Stop() => throw new NotImplementedException();
    public static Task<bool> RunNowAsync(ScheduledTask t) => throw new NotImplementedException();
}
