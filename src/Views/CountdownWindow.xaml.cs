/*
 * Runs the modal countdown before the chosen after-transfers action. A one-second timer counts
 * down from 30 and at zero closes the window with a true result. "Now" returns true, "Cancel"
 * returns false, and every exit stops the timer.
 */
using System.Windows;
using System.Windows.Threading;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Transferler bitince yapılacak eylem (kapat/uyut/kilitle) öncesi geri sayım:
/// 30 sn geri sayım + "Şimdi yap" + "İptal".</summary>
public partial class CountdownWindow : Window
{
    private readonly DispatcherTimer _t = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left = 30;

    public CountdownWindow(AfterTransfersAction action, string summary)
    {
        InitializeComponent();
        L10n.Apply(this);
        Headline.Text = string.Format(L10n.T("{0} — 30 saniye içinde"), AfterTransfers.Label(action));
        Summary.Text = summary;
        Counter.Text = _left.ToString();
        _t.Tick += (_, _) =>
        {
            _left--;
            Counter.Text = _left.ToString();
            Bar.Value = _left;
            if (_left <= 0) { _t.Stop(); DialogResult = true; }   // sıfır = onay
        };
        _t.Start();
        // Closing the window any other way, such as from the title bar, also stops the timer, so
        // no tick fires after the dialog is gone.
        Closed += (_, _) => _t.Stop();
    }

    private void Cancel_Click(object s, RoutedEventArgs e) { _t.Stop(); DialogResult = false; }
    private void Now_Click(object s, RoutedEventArgs e) { _t.Stop(); DialogResult = true; }
}
