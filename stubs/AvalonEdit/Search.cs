// Stand-in for ICSharpCode.AvalonEdit.Search.SearchPanel: a small find bar over the editor,
// opened by the Find command (Ctrl+F). Enter finds the next match (case-insensitive, wrapping),
// Esc closes it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Search;

public sealed class SearchPanel
{
    private readonly TextEditor _editor;
    private readonly TextArea _area;
    private readonly TextBox _box = new() { Width = 220 };
    private readonly Popup _popup;

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        _area = editor.TextArea;
        _popup = new Popup
        {
            PlacementTarget = editor, Placement = PlacementMode.Relative, StaysOpen = true,
            Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush,
                                 BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = _box },
        };
        _area.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, _) => Open()));
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { FindNext(); e.Handled = true; }
            else if (e.Key == Key.Escape) { _popup.IsOpen = false; _area.Focus(); e.Handled = true; }
        };
    }

    public static SearchPanel Install(TextEditor editor) => new(editor);

    private void Open()
    {
        if (_area.SelectionLength > 0 && !_area.SelectedText.Contains('\n')) _box.Text = _area.SelectedText;
        _popup.HorizontalOffset = Math.Max(0, _editor.ActualWidth - _box.Width - 30);
        _popup.VerticalOffset = 4;
        _popup.IsOpen = true;
        _box.Focus();
        _box.SelectAll();
    }

    private void FindNext()
    {
        string text = _area.Text, what = _box.Text;
        if (what.Length == 0) return;
        int from = Math.Min(_area.SelectionStart + _area.SelectionLength, text.Length);
        int i = text.IndexOf(what, from, StringComparison.CurrentCultureIgnoreCase);
        if (i < 0) i = text.IndexOf(what, 0, StringComparison.CurrentCultureIgnoreCase);
        _box.Foreground = i < 0 ? Brushes.Firebrick : SystemColors.WindowTextBrush;
        if (i < 0) return;
        _area.Select(i, what.Length);
        _area.ScrollToLine(Math.Max(0, _area.GetLineIndexFromCharacterIndex(i)));
    }
}
