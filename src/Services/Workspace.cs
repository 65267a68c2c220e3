/*
 * Keeps named sets of tabs, each recording a site plus a remote and a local folder, in one
 * indented JSON file under the data directory. WorkspaceStore loads the whole list and lets
 * callers add, find or remove entries by name, ignoring case. Save writes the list back.
 */
namespace ObnoTra.Services;

using ObnoTra.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Bir sekmenin kaydedilmiş hali: hangi site, hangi uzak/yerel klasör.</summary>
public sealed class WorkspaceTab
{
    public Guid SiteId { get; set; }
    public string SiteName { get; set; } = "";
    public string RemotePath { get; set; } = "/";
    public string LocalPath { get; set; } = "";
}

/// <summary>Sekme takımı — JSON'da adlı durum.</summary>
public sealed class Workspace
{
    public string Name { get; set; } = "";
    public DateTime Saved { get; set; } = DateTime.Now;
    public List<WorkspaceTab> Tabs { get; set; } = new();
    public int ActiveIndex { get; set; }
    /// <summary>
    /// Display-only labels, left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string SavedLabel => DateFmt.DateTime(Saved);
    [JsonIgnore]
    public string TabsLabel => $"{Tabs.Count} sekme";
    public override string ToString() => Name;
}

/// <summary>
/// Kaydedilmiş sekme takımları.
/// Aynı isim üzerine kaydetmek üzerine yazar.
/// </summary>
public sealed class WorkspaceStore
{
    public static string FilePath => Path.Combine(AppPaths.DataDir, "workspaces.json");
    public List<Workspace> Items { get; private set; } = new();
    public string? LastError { get; private set; }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// A missing file gives an empty list. Unreadable JSON sets LastError and copies the file aside
    /// under a timestamped name. In that case the list is also left empty.
    /// </summary>
    public void Load()
    {
        Items = new List<Workspace>();
        if (!File.Exists(FilePath)) return;
        try { Items = JsonSerializer.Deserialize<List<Workspace>>(File.ReadAllText(FilePath), Opts) ?? new(); }
        catch (Exception ex)
        {
            LastError = ex.Message;
            try { File.Copy(FilePath, FilePath + ".bozuk-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture), true); }
            catch { }
        }
    }

    public bool Save()
    {
        try
        {
            // Writing to a temporary file and then moving it over the target keeps a half-written
            // file from replacing the previous one.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Items, Opts), new System.Text.UTF8Encoding(false));
            File.Move(tmp, FilePath, true);
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    public Workspace Upsert(Workspace w)
    {
        // Case is ignored, so saving Work replaces work at the same position instead of adding a
        // second entry.
        int i = Items.FindIndex(x => string.Equals(x.Name, w.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Items[i] = w; else Items.Add(w);
        return w;
    }
    public Workspace? Find(string name) => Items.FirstOrDefault(
        x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Removes only the first matching entry and reports whether one was found.
    /// </summary>
    public bool Remove(string name)
    {
        int i = Items.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        Items.RemoveAt(i);
        return true;
    }
}
