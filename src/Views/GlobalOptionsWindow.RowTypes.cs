/*
 * Models the editable rows behind the options window and the helpers that turn them back into
 * settings. Column and shortcut rows raise change notifications so bound controls refresh as soon
 * as a value is set. The column rows are later reduced to a layout of visible ids plus widths.
 * Combo box choices are read back as enum values through their item tags.
 */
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
            // Notification is raised on every assignment, even when the value does not change.
            set { _visible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visible))); }
        }

        /// <summary>
        /// Only the column whose Id is exactly "Name" reports false; the Visible setter itself does
        /// not stop that column from being hidden.
        /// </summary>
        public bool CanToggle => Id != "Name";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Visible keeps the order of items, so [Name on, Size off, Date on] gives ["Name","Date"].
    /// Widths are copied into a new dictionary, so later edits to w leave the layout unchanged, and
    /// widths of hidden columns are kept.
    /// </summary>
    internal static PaneColumnLayout BuildColumnLayout(ObservableCollection<ColItem> items, Dictionary<string, double> w)
        => new() { Visible = items.Where(i => i.Visible).Select(i => i.Id).ToList(), Widths = new Dictionary<string, double>(w) };

    /// <summary>Kasadaki kurala güvenli dönüşüm (yoksa varsayılana düşer).</summary>
    internal static OverwriteRule Rule(ComboBox b, OverwriteRule def)
        => System.Enum.TryParse<OverwriteRule>((b.SelectedItem as ComboBoxItem)?.Tag as string, out var r) ? r : def;

    /// <summary>
    /// Lookup from a navigation section key to a one-character glyph string.
    /// </summary>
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
        /// <summary>
        /// Any non-empty gesture counts, whatever the scheme holds.
        /// </summary>
        public bool HasGesture => _gesture != "";
        /// <summary>
        /// An empty gesture over a non-empty scheme gesture counts as custom, while both empty does
        /// not.
        /// </summary>
        public bool IsCustom => _gesture != _scheme;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Both setters call this, and it raises all four names because HasGesture and IsCustom are
        /// derived from both fields.
        /// </summary>
        private void Notify()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gesture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGesture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCustom)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SchemeGesture)));
        }
    }

    /// <summary>
    /// Positional record, so two rows are equal when all five values are equal.
    /// </summary>
    public sealed record CaRow(string Scope, string Type, string Fingerprint, string Note,
        ObnoTra.Services.Remote.SshCertAuthority Ca);
}
