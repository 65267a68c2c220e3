/*
 * Decides whether a queue row is shown; both the status filter and the search text must match.
 */
using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>Kuyruk satırlarını durum ve arama metniyle filtreler.</summary>
public static class QueueRowFilter
{
    public const string All = "All";
    /// <summary>Henüz bitmemiş (Hata/Atlandı) kayıtları gösterir.</summary>
    public const string Unfinished = "Unfinished";

    /// <summary>
    /// A null, empty or All filter passes every status; any other value is compared with the status
    /// name, so a value naming no status hides every row.
    /// </summary>
    public static bool Matches(TransferItem it, string? statusFilter, string? search)
    {
        // Unfinished covers failed and skipped items only.
        if (statusFilter == Unfinished)
        {
            if (it.Status is not (TransferStatus.Hata or TransferStatus.Atlandı))
                return false;
        }
        else if (!string.IsNullOrEmpty(statusFilter) && statusFilter != All
                 && it.Status.ToString() != statusFilter)
        {
            return false;
        }
        // Search is case-insensitive over file name, site name and message; a null or empty search
        // matches all.
        if (!string.IsNullOrEmpty(search)
            && !(it.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)
                 || it.SiteName.Contains(search, StringComparison.OrdinalIgnoreCase)
                 || it.Message.Contains(search, StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;
    }
}
