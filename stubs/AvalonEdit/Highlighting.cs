// Stand-in for ICSharpCode.AvalonEdit.Highlighting: AvalonEdit's language list with their file
// extensions and named colours, so language choice and colour schemes work as data. The stand-in
// editor draws no colours.
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
    IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
}

// AvalonEdit itself has no nullable annotations; its users see this type the same way.
#nullable disable
public sealed class HighlightingColor
{
    public string Name { get; set; } = "";
    public HighlightingBrush Foreground { get; set; }
}
#nullable restore

public abstract class HighlightingBrush
{
}

public sealed class SimpleHighlightingBrush : HighlightingBrush
{
    private readonly Color _color;
    public SimpleHighlightingBrush(Color color) => _color = color;
    public override string ToString() => _color.ToString();
}

public sealed class HighlightingManager
{
    public static HighlightingManager Instance { get; } = new();

    private sealed record Definition(string Name, string[] Extensions, IEnumerable<HighlightingColor> NamedHighlightingColors)
        : IHighlightingDefinition;

    private readonly List<Definition> _all;

    private HighlightingManager()
    {
        Definition Code(string name, params string[] ext) => new(name, ext,
            Named(("Comment", "#008000"), ("String", "#A31515"), ("Keywords", "#0000FF"), ("NumberLiteral", "#098658")));
        Definition Markup(string name, params string[] ext) => new(name, ext,
            Named(("Comment", "#008000"), ("XmlTag", "#800000"), ("AttributeName", "#FF0000"), ("AttributeValue", "#0000FF")));
        _all =
        [
            Markup("XML", ".xml", ".xsl", ".xslt", ".xsd", ".config", ".csproj", ".props", ".targets", ".xaml", ".svg", ".nuspec", ".manifest"),
            Markup("HTML", ".htm", ".html"),
            Markup("ASP/XHTML", ".asp", ".aspx", ".asax", ".asmx", ".ascx", ".master"),
            Code("C#", ".cs"), Code("JavaScript", ".js", ".mjs"), Code("CSS", ".css"), Code("PHP", ".php"),
            Code("C++", ".c", ".h", ".cc", ".cpp", ".hpp"), Code("Java", ".java"), Code("Python", ".py", ".pyw"),
            Code("PowerShell", ".ps1", ".psm1", ".psd1"), Code("TSQL", ".sql"), Code("VB", ".vb"),
            Code("Boo", ".boo"), Code("Coco", ".atg"), Code("TeX", ".tex"), Code("Patch", ".patch", ".diff"),
            Code("MarkDown", ".md", ".markdown"),
        ];
        HighlightingDefinitions = new ReadOnlyCollection<IHighlightingDefinition>(_all.Cast<IHighlightingDefinition>().ToList());
    }

    private static List<HighlightingColor> Named(params (string Name, string Hex)[] list) =>
        list.Select(c => new HighlightingColor
        {
            Name = c.Name,
            Foreground = new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(c.Hex)),
        }).ToList();

    public ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions { get; }

    public IHighlightingDefinition? GetDefinition(string name) =>
        _all.FirstOrDefault(d => d.Name == name);

    public IHighlightingDefinition? GetDefinitionByExtension(string extension) =>
        _all.FirstOrDefault(d => d.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
}
