using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow
{
    public sealed class ColItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        private bool _visible;
        public bool Visible
        {
            get => _visible;
            // Raises the notification on every set, even when the value is unchanged.
            set { _visible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visible))); }
        }

        /// <summary>
        /// Only the Name column reports false, so it is the one column that cannot be switched off
        /// here.
        /// </summary>
        public bool CanToggle => Id != "Name";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Visible ids keep the collection's order; widths are copied, so later edits to w leave the
    /// built layout unchanged.
    /// </summary>
    internal static PaneColumnLayout BuildColumnLayout(ObservableCollection<ColItem> items, Dictionary<string, double> w)
        => new() { Visible = items.Where(i => i.Visible).Select(i => i.Id).ToList(), Widths = new Dictionary<string, double>(w) };

    /// <summary>Zaman etiketi + metin satırı ekler.</summary>
    private void AppendLog(string time, string msg, Brush? brush)
    {
        // Breaks go only between entries, so the first line has no empty line above it.
        if (LogPreview.Inlines.Count > 0)
            LogPreview.Inlines.Add(new LineBreak());
        LogPreview.Inlines.Add(new Run(time + "  ") { FontFamily = _mono, Foreground = _muted });
        LogPreview.Inlines.Add(new Run(msg) { Foreground = brush ?? Themes.Res("MutedTextBrush") });
    }

    /// <summary>Kasadaki kurala güvenli dönüşüm (yoksa varsayılana düşer).</summary>
    internal static OverwriteRule Rule(ComboBox b, OverwriteRule def)
        => System.Enum.TryParse<OverwriteRule>((b.SelectedItem as ComboBoxItem)?.Tag as string, out var r) ? r : def;

    private static readonly Dictionary<string, string> NavGlyphs = new()
    {
        ["Genel"] = "\uE713", ["Baglanti"] = "\uE968", ["Guvenlik"] = "\uE72E", ["Aktarim"] = "\uE8AB",
        ["Gezinme"] = "\uE8B7", ["Gorunum"] = "\uE790", ["Duzenleyici"] = "\uE70F",
    };

    public sealed class ShortcutRow : System.ComponentModel.INotifyPropertyChanged
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Group { get; init; } = "";
        private string _gesture = "";
        private string _scheme = "";
        public string Gesture
        {
            get => _gesture;
            set { _gesture = value; Notify(); }
        }
        public string SchemeGesture
        {
            get => _scheme;
            set { _scheme = value; Notify(); }
        }
        public bool HasGesture => _gesture != "";
        /// <summary>
        /// An empty gesture over a non-empty scheme gesture also counts as custom.
        /// </summary>
        public bool IsCustom => _gesture != _scheme;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// HasGesture and IsCustom depend on both fields, so setting either one raises all four
        /// names.
        /// </summary>
        private void Notify()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gesture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGesture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustom)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SchemeGesture)));
        }
    }

    public sealed record CaRow(string Scope, string Type, string Fingerprint, string Note,
        ObnoTra.Services.Remote.SshCertAuthority Ca);

    private void Gesture_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || tb.Tag is not string id) { return; }
        var row = _rows.FirstOrDefault(r => r.Id == id);
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // Marked handled before any return, so no keystroke is typed into the box, not even a lone
        // modifier or Escape.
        e.Handled = true;
        // Yalnız değiştirici tuş basılıysa bekle (gerçek tuşla gelecek)
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return;
        // Bare Escape leaves the current gesture as it was.
        if (key == Key.Escape && mods == ModifierKeys.None) { return; }
        // Bare Backspace clears the shortcut; with a modifier held it is captured like any other
        // key.
        if (key == Key.Back && mods == ModifierKeys.None && row != null) { row.Gesture = ""; return; }
        if (row != null) { row.Gesture = ShortcutMap.Capture(key, mods); }
    }

    private void ShortcutClear_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string id
            && _rows.FirstOrDefault(r => r.Id == id) is { } row)
        {
            row.Gesture = "";
        }
    }

    private void ShortcutReset_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string id
            && _rows.FirstOrDefault(r => r.Id == id) is { } row)
        {
            // Restores the scheme's gesture, which makes IsCustom false again.
            row.Gesture = row.SchemeGesture;
        }
    }
}
