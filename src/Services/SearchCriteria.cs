
namespace ObnoTra.Services;

/// <summary>
/// Turns the search dialog's kind and conditions into one test for the rows of
/// a remote listing. The conditions use the <see cref="FileMask"/> syntax, so a
/// search reads the same way as a selection mask.
/// </summary>
public sealed class SearchCriteria
{
    public enum ItemKind { Any, File, Folder }

    public ItemKind Kind { get; init; }

    /// <summary>
    /// The remaining conditions. Every one of them must hold; an empty list
    /// matches every row, so the search filters on kind alone.
    /// </summary>
    public IReadOnlyList<FileMask.Condition> Conditions { get; init; } = [];

    /// <summary>True when nothing was asked for at all.</summary>
    public bool IsEmpty => Kind == ItemKind.Any && Conditions.Count == 0;

    /// <summary>
    /// Returns null with the parse error when the condition text is rejected. Null or blank text
    /// gives no conditions. The reference time is pinned here, so every row is judged against the
    /// same moment.
    /// </summary>
    public static SearchCriteria? Parse(
        ItemKind kind, string? conditions, out string? error, DateTime? now = null)
    {
        error = null;
        var parsed = new List<FileMask.Condition>();
        if (!string.IsNullOrWhiteSpace(conditions)
            && !FileMask.TryParseConditions(conditions, parsed, out error))
            return null;
        return new SearchCriteria { Kind = kind, Conditions = parsed, Now = now ?? DateTime.Now };
    }

    /// <summary>Applies kind and conditions to one row.</summary>
    public bool Accepts(bool isDirectory, long size, DateTime? modified)
    {
        // Kind is checked before any condition, so a wrong kind is rejected without evaluating the
        // conditions.
        if (Kind == ItemKind.File && isDirectory) return false;
        if (Kind == ItemKind.Folder && !isDirectory) return false;
        foreach (var condition in Conditions)
        {
            // A size means nothing for a folder, so a folder never satisfies
            // a size condition.
            if (isDirectory && condition.IsSize) return false;
            // A folder is tested with size -1. A condition that cannot decide (null) counts as a
            // failure, not a match.
            if (!(condition.Test(isDirectory ? -1 : size, modified, Now) ?? false)) return false;
        }
        return true;
    }

    /// <summary>The reference time for date conditions, fixed when the
    /// criteria are made so every row is judged against the same moment.</summary>
    public DateTime Now { get; init; } = DateTime.Now;

    /// <summary>No kind, no conditions: the listing comes back whole.</summary>
    public static SearchCriteria Any { get; } = new();
}
