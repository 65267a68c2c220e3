namespace ObnoTra.Services;

/// <summary>Gezgin sütunları: görünürlük kümesi + sütun başına genişlik.</summary>
public sealed class PaneColumnLayout
{
    /// <summary>Görünür sütunların adları.</summary>
    public List<string> Visible { get; set; } = new();
    public Dictionary<string, double> Widths { get; set; } = new();

    /// <summary>
    /// Copies the list and the dictionary so edits to the clone leave the original unchanged.
    /// </summary>
    public PaneColumnLayout Clone() => new()
    {
        Visible = new List<string>(Visible),
        Widths = new Dictionary<string, double>(Widths),
    };
}
