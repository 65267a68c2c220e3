/*
 * Asks what to do when a destination file already exists. The detail text shows the direction, the
 * sizes and any known times. When a positive timeout is set, it also counts down to an automatic
 * rule. Ask shows the dialog modally and returns the chosen rule, where null means cancel,
 * together with the state of the apply-to-all box.
 */
using System.Windows;
using System.Windows.Threading;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// "Dosya zaten var" soruldu: üzerine yaz / atla / sürdür / yeniden adlandır + "bundan sonraki TÜM dosyalara aynı
/// uygula" seçeneği.
/// </summary>
public partial class ConflictDialog : Window
{
    /// <summary>
    /// Stays null for Cancel and also when the window is closed without pressing a button.
    /// </summary>
    private OverwriteRule? _result;

    /// <param name="srcTime">Kaynak dosyanın değiştirilme zamanı — bilinmiyorsa boş.</param>
    /// <param name="reason">Sorulma nedeni; verilirse ayrıntıya eklenir.</param>
    public ConflictDialog(string fileName, string direction, long srcSize, long dstSize,
                          DateTime? srcTime = null, DateTime? dstTime = null, string? reason = null)
    {
        InitializeComponent();
        L10n.Apply(this);
        Header.Text = string.Format(L10n.T("\"{0}\" hedefte zaten var."), fileName);
        // Tm adds each time with two leading spaces, or nothing when the time is unknown.
        Detail.Text = string.Format(L10n.T("{0}\nKaynak: {1}{2}\nHedef:  {3}{4}"), direction,
                                    Format.Size(srcSize), Tm(srcTime), Format.Size(dstSize), Tm(dstTime))
                      + (reason is not null ? "\n(" + reason + ")" : "") + L10n.T("\nNe yapılsın?");

        // Geri sayımla otomatik karar (ayarlarda "kapalı" değilse)
        var s = App.Settings;
        // A timeout of zero or less turns the countdown off.
        if (s.OverwritePromptTimeoutSec > 0)
        {
            int left = s.OverwritePromptTimeoutSec;
            // Smart and the enum's default value both become Skip, so a setting of Smart counts
            // down to Skip.
            OverwriteRule rule = s.OverwritePromptTimeoutRule is OverwriteRule.Smart or default(OverwriteRule) ? OverwriteRule.Skip : s.OverwritePromptTimeoutRule;
            Countdown.Visibility = Visibility.Visible;
            Countdown.Text = string.Format(L10n.T("Yanıt verilmezse {0} sn sonra: {1}"), left, RuleName(rule));
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) =>
            {
                left--;
                Countdown.Text = string.Format(L10n.T("Yanıt verilmezse {0} sn sonra: {1}"), left, RuleName(rule));
                // With a timeout of 5, the fifth tick reaches 0, stops the timer and closes with
                // the rule.
                if (left <= 0) { _timer.Stop(); _result = rule; DialogResult = true; }
            };
            _timer.Start();
            // Stops the timer when a button closes the dialog first, so no later tick sets
            // DialogResult.
            Closed += (_, _) => _timer.Stop();
        }
    }
    /// <summary>
    /// Assigned only when the countdown is enabled.
    /// </summary>
    private DispatcherTimer? _timer;

    /// <summary>
    /// Any rule not listed, including Skip, shows the Skip label.
    /// </summary>
    private static string RuleName(OverwriteRule r) => r switch
    {
        OverwriteRule.Overwrite => L10n.T("Üzerine yaz"),
        OverwriteRule.Resume => L10n.T("Sürdür"),
        OverwriteRule.Rename => L10n.T("Yeniden adlandır"),
        _ => L10n.T("Atla"),
    };

    private void Overwrite_Click(object s, RoutedEventArgs e) { _result = OverwriteRule.Overwrite; DialogResult = true; }
    private void Skip_Click(object s, RoutedEventArgs e) { _result = OverwriteRule.Skip; DialogResult = true; }
    private void Resume_Click(object s, RoutedEventArgs e) { _result = OverwriteRule.Resume; DialogResult = true; }
    private void Rename_Click(object s, RoutedEventArgs e) { _result = OverwriteRule.Rename; DialogResult = true; }
    /// <summary>
    /// Closes with DialogResult true but no rule; callers treat the null as cancel.
    /// </summary>
    private void Cancel_Click(object s, RoutedEventArgs e) { _result = null; DialogResult = true; }

    /// <summary>(seçilen kural | null=iptal, tüm dosyalara uygula…)</summary>
    public static (OverwriteRule? Rule, bool ApplyAll) Ask(Window? owner, string fileName, string direction, long srcSize, long dstSize,
                                                           DateTime? srcTime = null, DateTime? dstTime = null, string? reason = null)
    {
        var dlg = new ConflictDialog(fileName, direction, srcSize, dstSize, srcTime, dstTime, reason) { Owner = owner };
        dlg.ShowDialog();
        // The checkbox is read after the modal dialog closes, whatever the result.
        return (dlg._result, dlg.ApplyAll.IsChecked == true);
    }

    /// <summary>Ayrıntıdaki zaman metni (başında iki boşlukla); bilinmiyorsa boş.</summary>
    internal static string Tm(DateTime? t) => t is { } v ? "  " + DateFmt.DateTime(v) : "";
}
