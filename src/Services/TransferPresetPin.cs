/*
 * Fixes a transfer preset on the site of each queued item, skipping sites that already carry one.
 * Presets are cloned once per call and shared by every selection made in that call. Where no
 * preset name is set and some auto-select preset has a file mask, the choice is made per file from
 * its name, size and date. Otherwise it depends only on the site and its preset name and is
 * memoized. The chosen preset is stored as a PresetPin, creating the site's options if they are
 * absent.
 */
using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// Kuyruktaki aktarımların sitesine seçilen aktarım preset'ini sabitler (PinnedPreset).
/// Zaten sabitlenmiş bir preset'i olan siteler atlanır.
/// </summary>
public static class TransferPresetPin
{
    public static void Pin(TransferItem item, Settings s)
    {
        PinAll(new[] { item }, s);
    }

    public static void PinAll(IEnumerable<TransferItem> items, Settings s)
    {
        var all = TransferPresets.All(s).Select(p => p.Clone()).ToList();
        // With no masked auto-select preset, the file cannot change the result, so every item goes
        // through the memoized path.
        bool autoGuard = all.Any(p => p.AutoSelect && !string.IsNullOrWhiteSpace(p.FileMask));
        var cache = new TransferPresets.MaskCache();
        var memo = new Dictionary<(Guid id, string name, string host, string? pin),
            TransferPreset>();
        var now = DateTime.Now;

        foreach (var item in items)
        {
            var site = item.Site;
            var opts = site.Options;
            // Items sharing one Site object get the pin set for the first of them, because later
            // items find PinnedPreset already set.
            if (opts?.PinnedPreset != null) continue;
            var pin = opts?.TransferPreset;
            ObnoTra.Models.TransferPreset preset;
            (Guid, string, string, string?) key;
            if (pin != null || !autoGuard)
            {
                key = (site.Id, site.Name ?? "", site.Host ?? "", pin);
                if (!memo.TryGetValue(key, out preset))
                    memo[key] = preset = TransferPresets.Select(site, all, null, 0, null, now, cache);
            }
            else
            {
                string name;
                long size;
                System.DateTime? date;
                if (item.Direction == TransferDirection.Upload)
                {
                    name = Path.GetFileName(item.LocalPath);
                    // A non-positive upload size becomes -1, while downloads pass size and
                    // modified date through unchanged.
                    size = item.Size > 0 ? item.Size : -1;
                    date = null;
                }
                else
                {
                    name = ObnoTra.Services.Remote.RemotePath.Name(item.RemotePath);
                    size = item.Size;
                    date = item.Modified;
                }
                preset = TransferPresets.Select(site, all, name, size, date, now,
                    cache);
            }
            opts ??= site.Options = new SiteOptions();
            opts.PinnedPreset = new PresetPin(preset);
            // The preset name is written only when the site had none and presets exist; a null
            // choice stores an empty string.
            if (pin == null && all.Count > 0)
                opts.TransferPreset = preset?.Name ?? "";
        }
    }
}
