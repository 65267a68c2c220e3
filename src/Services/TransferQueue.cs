using System.Collections.ObjectModel;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// The transfer queue (App.Queue). Items run on worker tasks; the queue grid binds to
/// <see cref="Items"/>, which changes only under <see cref="SyncRoot"/> (the GUI hands that lock to
/// BindingOperations.EnableCollectionSynchronization).
/// </summary>
public sealed class TransferQueue
{
    /// <summary>Lock for <see cref="Items"/> and the queue's own state.</summary>
    public object SyncRoot { get; } = new();

    public ObservableCollection<TransferItem> Items { get; } = new();

    /// <summary>While paused no new item starts; running ones finish.</summary>
    public bool Paused { get; private set; }

    /// <summary>True while an item waits or runs.</summary>
    public bool Busy => throw new NotImplementedException();

    /// <summary>Queue messages for the log panel.</summary>
    public event Action<LogLevel, string>? Log;

    /// <summary>
    /// Raised once the queue has run dry after transferring: the action to take
    /// (AfterTransfers.Effective) and a one-line summary for the countdown or notice.
    /// </summary>
    public event Action<AfterTransfersAction, string>? Drained;

    /// <summary>
    /// Asks the user about a conflict: item, facts, reason → (rule, apply to all); a null rule
    /// cancels the item. The GUI sets it to ConflictDialog.Ask; without it the rule set for an
    /// unanswered prompt (OverwritePromptTimeoutRule) decides.
    /// </summary>
    public Func<TransferItem, SmartOverwrite.Facts, string, (OverwriteRule? Rule, bool ApplyAll)>? AskConflict { get; set; }

    public void EnqueueRange(IEnumerable<TransferItem> items) => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Resume() => throw new NotImplementedException();
    public void Cancel(TransferItem item) => throw new NotImplementedException();
    public void CancelAll() => throw new NotImplementedException();
    public void ClearFinished() => throw new NotImplementedException();
    public Task WaitForRunAsync(Guid runId, CancellationToken ct) => throw new NotImplementedException();
    public int FailedCountForRun(Guid runId) => throw new NotImplementedException();
    public int NonSuccessCountForRun(Guid runId) => throw new NotImplementedException();
    public void ForgetRun(Guid runId) => throw new NotImplementedException();
    public void Save() => throw new NotImplementedException();
    public int Restore(QueueStore.Root saved, SiteStore sites) => throw new NotImplementedException();
}
