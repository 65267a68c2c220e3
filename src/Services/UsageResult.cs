/*
 * Holds disk-usage results: a tree of nodes with running totals, plus per-extension and
 * largest-file lists.
 */
namespace ObnoTra.Services;

public sealed class UsageNode
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    /// <summary>
    /// Totals are public fields so they can be added to in place; CountLabel mentions folders only
    /// when Dirs is above zero.
    /// </summary>
    public long Bytes;
    public int Files;
    public int Dirs;
    public double Percent;
    public string SizeLabel => ObnoTra.Services.Format.Size(Bytes);
    public string CountLabel => Dirs > 0 ? string.Format(L10n.T("{0:N0} dosya · {1:N0} klasör"), Files, Dirs) : $"{Files:N0} dosya";
    public string Display => Name;
    public List<UsageNode> Children { get; } = new();
}

public sealed class UsageResult
{
    public UsageNode? Root;
    public int Skipped;
    /// <summary>
    /// Complete starts true and Root is null until a tree is assigned.
    /// </summary>
    public bool Complete = true;
    public List<(string Label, long Bytes, int Count)> ByExtension = new();
    public List<(string Path, long Bytes)> LargestFiles = new();
}
