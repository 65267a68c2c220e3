// Stand-in for ICSharpCode.AvalonEdit.Document: the editor's text is the text box's; lines end at
// "\n" (a "\r" before it is not counted in the line's length).
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
    private readonly TextArea _area;
    internal TextDocument(TextArea area) => _area = area;

    internal int LineCount => _area.Text.Count(c => c == '\n') + 1;

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount) throw new ArgumentOutOfRangeException(nameof(number));
        return LineOf(_area.Text, number);
    }

    public string GetText(int offset, int length) => _area.Text.Substring(offset, length);

    /// <summary>Inserts as typing would (undoable); a caret at or after the offset moves with the text.</summary>
    public void Insert(int offset, string text)
    {
        int caret = _area.CaretIndex;
        _area.Select(offset, 0);
        _area.SelectedText = text;
        _area.CaretIndex = caret >= offset ? caret + text.Length : caret;
    }

    internal (int Line, int Column) Locate(int offset) => Locate(_area.Text, offset);

    internal static (int Line, int Column) Locate(string text, int offset)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        int line = 1, start = 0;
        for (int i = 0; i < offset; i++)
            if (text[i] == '\n') { line++; start = i + 1; }
        return (line, offset - start + 1);
    }

    internal static DocumentLine LineOf(string text, int number)
    {
        int start = 0;
        for (int n = 1; n < number; n++)
        {
            int nl = text.IndexOf('\n', start);
            if (nl < 0) break;
            start = nl + 1;
        }
        int end = text.IndexOf('\n', start);
        if (end < 0) end = text.Length;
        else if (end > start && text[end - 1] == '\r') end--;
        return new DocumentLine(start, end - start);
    }
}

public sealed class DocumentLine
{
    internal DocumentLine(int offset, int length) { Offset = offset; Length = length; }
    public int Offset { get; }
    public int Length { get; }
}
