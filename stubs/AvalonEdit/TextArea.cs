// Stand-in for ICSharpCode.AvalonEdit.Editing (TextArea, Caret) and Rendering.TextView: the text
// area is a WPF TextBox with a bare template, so the editor's own background shows through.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : TextBox
{
    /// <summary>Text colour inside the selection; cleared, it falls back to the system colour.</summary>
    public static readonly DependencyProperty SelectionForegroundProperty = DependencyProperty.Register(
        nameof(SelectionForeground), typeof(Brush), typeof(TextArea), new PropertyMetadata(null, (d, e) =>
        {
            var a = (TextArea)d;
            if (e.NewValue is Brush b) a.SelectionTextBrush = b;
            else a.ClearValue(SelectionTextBrushProperty);
        }));

    private readonly TextEditor _owner;

    internal TextArea(TextEditor owner)
    {
        _owner = owner;
        Caret = new Caret(this);
        TextView = new TextView(this);
        Template = new ControlTemplate(typeof(TextArea))
        {
            VisualTree = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost"),
        };
        AcceptsReturn = true;
        AcceptsTab = true;
        IsInactiveSelectionHighlightEnabled = true;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = owner });
        SetBinding(CaretBrushProperty, new Binding(nameof(Foreground)) { Source = owner });
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(this, ScrollBarVisibility.Auto);
        SelectionChanged += (_, _) => Caret.Raise();
    }

    public Caret Caret { get; }
    public TextView TextView { get; }

    public Brush? SelectionForeground
    {
        get => (Brush?)GetValue(SelectionForegroundProperty);
        set => SetValue(SelectionForegroundProperty, value);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tab replaces any selection, even one spanning several lines, with a fixed run of spaces
        // in this stub; in AvalonEdit, Tab with a selection over several lines indents each
        // selected line instead.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && !IsReadOnly && _owner.Options.ConvertTabsToSpaces)
        {
            var spaces = new string(' ', Math.Max(1, _owner.Options.IndentationSize));
            SelectedText = spaces;
            CaretIndex = SelectionStart + spaces.Length;
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}

/// <summary>The caret as line and column (1-based) over the text box's caret index.</summary>
public sealed class Caret
{
    private readonly TextArea _area;
    internal Caret(TextArea area) => _area = area;

    public event EventHandler? PositionChanged;
    internal void Raise() => PositionChanged?.Invoke(this, EventArgs.Empty);

    public int Line
    {
        get => TextDocument.Locate(_area.Text, _area.CaretIndex).Line;
        set => MoveTo(value, Column);
    }

    public int Column
    {
        get => TextDocument.Locate(_area.Text, _area.CaretIndex).Column;
        set => MoveTo(Line, value);
    }

    /// <summary>A column past the line's end stops at its end, as in AvalonEdit.</summary>
    private void MoveTo(int line, int column)
    {
        var l = TextDocument.LineOf(_area.Text, line);
        _area.CaretIndex = l.Offset + Math.Clamp(column - 1, 0, l.Length);
    }
}
