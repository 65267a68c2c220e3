/*
 * Wraps a delegate as an IProgress<T> whose Report runs it at once on the reporting thread, so the
 * delegate must handle any thread switching itself.
 */
namespace ObnoTra.Services;

/// <summary>Bildirimi raporlayan iş parçacığında doğrudan çağıran IProgress
/// (Progress&lt;T&gt; gibi SynchronizationContext'e göndermez).</summary>
internal sealed class DirectProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;

    public DirectProgress(Action<T> report)
    {
        _report = report;
    }

    public void Report(T value) => _report(value);
}
