using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Modal dialog shown while a blocking operation runs. It pumps the dispatcher on a nested frame so
/// the UI keeps painting, and the user can cancel the operation.
/// </summary>
public sealed class BusyWindow : Window {
    readonly TextBlock _detail;
    readonly ProgressBar _bar;
    readonly CancellationTokenSource _cts = new();
    bool _done;

    BusyWindow(string title) {
        Title = "obnoTra";
        Width = 460; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true; ShowInTaskbar = true;
        if (TryFindResource(typeof(Window)) is Style ws) Style = ws; // themed dialog (title bar, background)
        var head = new TextBlock {
            Text = title, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        head.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSubtitle");
        _detail = new TextBlock {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        };
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, IsIndeterminate = true,
            Margin = new Thickness(0, 10, 0, 0) };
        var cancel = new Button {
            Content = L10n.T("İptal"), MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0), IsCancel = true
        };
        if (TryFindResource("SecondaryButton") is Style bs) cancel.Style = bs; // themed button (Esc → Click)
        cancel.Click += (_, _) => { _cts.Cancel(); _detail.Text = L10n.T("İptal ediliyor…"); };
        // Until Run marks the work done, any close attempt only requests cancellation, and the
        // window stays up until the task ends.
        Closing += (_, e) => { if (!_done) { e.Cancel = true; _cts.Cancel(); } }; // alt+F4 etc = cancel
        Content = new StackPanel { Margin = new Thickness(16), Children = { head, _detail, _bar, cancel } };
    }

    /// <summary>
    /// Posted asynchronously so a worker thread calling this never waits on the UI thread.
    /// </summary>
    public void Detail(string text) => Dispatcher.BeginInvoke(() => _detail.Text = text);

    public void Percent(double p) => Dispatcher.BeginInvoke(() => {
        // A negative value switches back to indeterminate; other values are clamped, e.g. 140
        // shows as 100.
        _bar.IsIndeterminate = p < 0;
        if (p >= 0) _bar.Value = Math.Clamp(p, 0, 100);
    });

    /// <summary>Runs <paramref name="work"/> on the thread pool while spinning a modal dispatcher frame;
    /// returns its result, or <paramref name="fallback"/> when cancelled/failed — <paramref name="onError"/>
    /// (if given) receives any failure other than cancellation.</summary>
    public static T Run<T>(Window owner, string title, Func<BusyWindow, CancellationToken, Task<T>> work, T fallback, Action<Exception>? onError = null) {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Run(owner, title, work, fallback, onError)); // called off the UI thread: marshal to it
        var w = new BusyWindow(title);
        try { if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; } } catch { }
        w.Show();
        var task = Task.Run(() => work(w, w._cts.Token));
        var frame = new DispatcherFrame();
        // Runs whether the task succeeds, faults or is cancelled, so the nested frame always
        // exits.
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        if (!task.IsCompleted) Dispatcher.PushFrame(frame); // nested frame: this thread's dispatcher keeps pumping until the task ends
        // Mark done before closing, or the Closing handler would cancel this close and the dialog
        // would stay open.
        w._done = true;
        try { w.Close(); } catch { }
        if (task.IsCompletedSuccessfully) return task.Result;
        // A cancelled task has no Exception, so ex is null here; GetBaseException unwraps the
        // AggregateException of a faulted one.
        var ex = task.Exception?.GetBaseException(); // cancelled / failed → caller falls back
        if (ex != null && ex is not OperationCanceledException) onError?.Invoke(ex);
        return fallback;
    }
}
