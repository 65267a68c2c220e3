// Stand-in for ICSharpCode.AvalonEdit.TextEditor (AvalonEdit is not served for WPF here). It is a
// WPF TextBox (TextArea) with a line-number gutter: text, load/save with the file's encoding,
// caret line/column, read-only, word wrap, scrolling, hover and find work. Syntax colours are kept
// as data only; nothing is coloured. With word wrap on, the gutter counts wrapped rows as one line.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : UserControl
{
    private readonly TextBlock _numbers = new() { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Border _gutter;
    private readonly TranslateTransform _gutterShift = new();
    private readonly DispatcherTimer _hover;
    private bool _hovering;
    private int _shownLines;

    public TextEditor()
    {
        TextArea = new TextArea(this);
        Document = new TextDocument(TextArea);
        // Text and gutter share the editor's font, so the numbers stay level with their lines.
        TextArea.SetBinding(FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = this });
        TextArea.SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
        _numbers.SetBinding(TextBlock.FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = this });
        _numbers.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
        _numbers.RenderTransform = _gutterShift;
        _gutter = new Border { ClipToBounds = true, Child = _numbers, Visibility = Visibility.Collapsed };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(TextArea, 1);
        grid.Children.Add(_gutter);
        grid.Children.Add(TextArea);
        Content = grid;
        UpdateNumbers();

        TextArea.TextChanged += (_, _) => { UpdateNumbers(); TextChanged?.Invoke(this, EventArgs.Empty); };
        // The gutter moves with the text box's own vertical scrolling.
        TextArea.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, e) => _gutterShift.Y = -e.VerticalOffset));

        // Hover: the mouse resting for the system hover time, as AvalonEdit raises it.
        _hover = new DispatcherTimer { Interval = SystemParameters.MouseHoverTime };
        _hover.Tick += (_, _) =>
        {
            _hover.Stop();
            _hovering = true;
            MouseHover?.Invoke(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
        };
        TextArea.MouseMove += (_, _) => { EndHover(); _hover.Start(); };
        TextArea.MouseLeave += (_, _) => EndHover();
    }

    private void EndHover()
    {
        _hover.Stop();
        if (!_hovering) return;
        _hovering = false;
        MouseHoverStopped?.Invoke(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
    }

    private void UpdateNumbers()
    {
        int n = Document.LineCount;
        if (n == _shownLines) return;
        _shownLines = n;
        var sb = new StringBuilder();
        for (int i = 1; i <= n; i++) sb.Append(i).Append('\n');
        _numbers.Text = sb.ToString(0, sb.Length - 1);
    }

    public TextArea TextArea { get; }
    public TextDocument Document { get; }
    public TextEditorOptions Options { get; } = new();

    public event EventHandler? TextChanged;
    public event MouseEventHandler? MouseHover;
    public event MouseEventHandler? MouseHoverStopped;

    /// <summary>Setting the text starts a new document: caret at the start, no undo history.</summary>
    public string Text
    {
        get => TextArea.Text;
        set
        {
            TextArea.Text = value ?? "";
            TextArea.CaretIndex = 0;
            TextArea.IsUndoEnabled = false;
            TextArea.IsUndoEnabled = true;
        }
    }

    /// <summary>Kept for the caller; this stand-in does not colour the text.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public bool ShowLineNumbers
    {
        get => _gutter.Visibility == Visibility.Visible;
        set => _gutter.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsReadOnly
    {
        get => TextArea.IsReadOnly;
        set => TextArea.IsReadOnly = value;
    }

    public bool WordWrap
    {
        get => TextArea.TextWrapping == TextWrapping.Wrap;
        set => TextArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public Brush LineNumbersForeground
    {
        get => _numbers.Foreground;
        set => _numbers.Foreground = value;
    }

    /// <summary>The encoding Load found; Save writes with it.</summary>
    public Encoding Encoding { get; set; } = new UTF8Encoding(false);

    public int CaretOffset
    {
        get => TextArea.CaretIndex;
        set => TextArea.CaretIndex = value;
    }

    public int LineCount => Document.LineCount;

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => ScrollViewer.GetHorizontalScrollBarVisibility(TextArea);
        set => ScrollViewer.SetHorizontalScrollBarVisibility(TextArea, value);
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => ScrollViewer.GetVerticalScrollBarVisibility(TextArea);
        set => ScrollViewer.SetVerticalScrollBarVisibility(TextArea, value);
    }

    /// <summary>
    /// Reads a file: a byte-order mark decides the encoding, else valid UTF-8 is UTF-8 (no BOM),
    /// else every byte is one Latin-1 character, so nothing is lost on save.
    /// </summary>
    public void Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            using var r = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
            var text = r.ReadToEnd();
            Encoding = r.CurrentEncoding is UTF8Encoding u && u.GetPreamble().Length == 0 ? new UTF8Encoding(false) : r.CurrentEncoding;
            Text = text;
        }
        catch (DecoderFallbackException)
        {
            Encoding = Encoding.Latin1;
            Text = Encoding.Latin1.GetString(bytes);
        }
    }

    public void Save(string path) => File.WriteAllText(path, Text, Encoding);

    public void ScrollToLine(int line)
    {
        var offset = Document.GetLineByNumber(Math.Clamp(line, 1, LineCount)).Offset;
        TextArea.ScrollToLine(Math.Max(0, TextArea.GetLineIndexFromCharacterIndex(offset)));
    }

    /// <summary>The line and column (1-based) under a point given relative to the editor; null off the text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        int i = TextArea.GetCharacterIndexFromPoint(TranslatePoint(point, TextArea), false);
        if (i < 0) return null;
        var (line, column) = Document.Locate(i);
        return new TextViewPosition(line, column);
    }
}

public class TextEditorOptions
{
    public bool EnableHyperlinks { get; set; } = true;
    /// <summary>Tab inserts IndentationSize spaces instead of a tab character.</summary>
    public bool ConvertTabsToSpaces { get; set; }
    public int IndentationSize { get; set; } = 4;
    public bool HighlightCurrentLine { get; set; }
    public bool ShowTabs { get; set; }
}

public struct TextViewPosition
{
    public TextViewPosition(int line, int column) { Line = line; Column = column; }
    public int Line { get; set; }
    public int Column { get; set; }
}
