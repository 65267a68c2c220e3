using System.Windows;

namespace ObnoTra.Views;

// Internal payload for moving rows between the local and remote panes
public sealed class DragPayload
{
    public List<ObnoTra.Services.FileRow> Rows { get; init; } = new();

    /// <summary>True when the dragged rows come from the remote pane.</summary>
    public bool FromRemote { get; init; }

    /// <summary>Reads our drag payload from a drag/drop data object, either from
    /// the row format or from the virtual-drag format; null when neither is present
    /// or the data object cannot be read.</summary>
    public static DragPayload? From(IDataObject? data)
    {
        // A null data object throws on the first call and is caught here, so null and unreadable
        // data both return null.
        try
        {
            if (data!.GetDataPresent("obnoTra/rows"))
                return data.GetData("obnoTra/rows") as DragPayload;
            // Reached only when the row format is absent, so the row format wins when both are
            // present.
            if (data.GetDataPresent("obnoTra/virtual-drag"))
                return ObnoTra.Services.Integration.VirtualFileDataObject.TryGetPayload(data.GetData("obnoTra/virtual-drag")) as DragPayload;
        }
        catch { /* unreadable data object */ }
        return null;
    }

    /// <summary>True when the data object carries our drag payload.</summary>
    public static bool Has(IDataObject? data) => From(data) is not null;
}
