namespace ObnoTra.Services;

/// <summary>
/// Uygulamanın arka planda işlettiği işlerin genel kaydı. Pencere kapanırken
/// bunlar iptal edilip bitmeleri sınırlı bir süre beklenebilsin diye tutulur.
/// </summary>
public static class BackgroundWork
{
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, Entry> Items = new();

    private sealed class Entry
    {
        public required string Name;
        public required CancellationTokenSource Cts;
        public required TaskCompletionSource Done;
    }

    /// <summary>Bir arka plan işini kaydeder; dönüş, işin iptal bayrağını da
    /// taşır. Dispose işin bittiğini bildirir.</summary>
    public static Registration Register(string name, CancellationToken linked = default)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(linked);
        var id = Guid.NewGuid();
        // Async continuations keep TrySetResult in Dispose from running a waiter's code inline.
        var entry = new Entry
        {
            Name = name,
            Cts = cts,
            Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        lock (Gate) Items[id] = entry;
        return new Registration(id, cts.Token);
    }

    public readonly struct Registration : IDisposable
    {
        private readonly Guid _id;
        public CancellationToken Token { get; }
        internal Registration(Guid id, CancellationToken token) { _id = id; Token = token; }
        public void Dispose()
        {
            Entry entry;
            // Removal under the lock makes Dispose idempotent; a repeat call or a default
            // Registration finds nothing.
            lock (Gate) Items.Remove(_id, out entry);
            if (entry is null) return;
            entry.Done.TrySetResult();
            // An earlier snapshot may still hold this source, so Cancel on it can throw.
            entry.Cts.Dispose();
        }
    }

    public static bool Any
    {
        get { lock (Gate) return Items.Count > 0; }
    }
    public static IReadOnlyList<string> Names
    {
        get { lock (Gate) return Items.Values.Select(v => v.Name).ToList(); }
    }

    /// <summary>Tüm arka plan işlerini iptal eder ve en çok <paramref name="timeout"/>
    /// süre bitmelerini bekler. Zaman aşımında false döner.</summary>
    public static async Task<bool> CancelAndWaitAsync(TimeSpan timeout)
    {
        List<Entry> snapshot;
        // Cancel runs token callbacks synchronously, so it is called outside the lock. Jobs
        // registered later are neither cancelled nor awaited.
        lock (Gate) snapshot = Items.Values.ToList();
        if (snapshot.Count == 0) return true;
        foreach (var entry in snapshot)
        {
            try { entry.Cts.Cancel(); } catch { }
        }
        var all = Task.WhenAll(snapshot.Select(e => e.Done.Task));
        // On timeout, false is returned while the jobs may still be running.
        return await Task.WhenAny(all, Task.Delay(timeout)) == all;
    }
}
