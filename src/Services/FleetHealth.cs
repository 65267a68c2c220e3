using System.ComponentModel;
using System.Diagnostics;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// One row = one site in the fleet health scan. INotifyPropertyChanged, so the view updates
/// while the scan fills in the row.
/// </summary>
public sealed class FleetRow : INotifyPropertyChanged
{
    public required Site Site { get; init; }

    /// <summary>
    /// Shown until ScanSiteAsync sets its first status.
    /// </summary>
    string _status = L10n.T("sırada");
    long _ms; int _files; long _bytes; DateTime? _newest; string _notes = "";
    bool _ok;

    public string Name => Site.Name;
    public string HostLabel => $"{Site.Host}:{Site.Port}";
    public string ProtocolLabel => Site.ProtocolLabel;

    public string Status { get => _status; set => Set(ref _status, value); }

    /// <summary>
    /// Each label derives from its field, so the setter also raises the label's change. Zero or
    /// negative values render as empty text.
    /// </summary>
    public long Ms { get => _ms; set { Set(ref _ms, value); Raise(nameof(MsLabel)); } }
    public string MsLabel => _ms <= 0 ? "" : $"{_ms} ms";

    public int Files { get => _files; set { Set(ref _files, value); Raise(nameof(FilesLabel)); } }
    public string FilesLabel => _files <= 0 ? "" : _files.ToString("N0");

    public long Bytes { get => _bytes; set { Set(ref _bytes, value); Raise(nameof(BytesLabel)); } }
    public string BytesLabel => _bytes <= 0 ? "" : Format.Size(_bytes);

    public DateTime? Newest { get => _newest; set { Set(ref _newest, value); Raise(nameof(NewestLabel)); } }
    public string NewestLabel => _newest is { } t ? DateFmt.DateTime(t) : "";

    /// <summary>Markers found in the top-level listing, plus a warning when the scan was incomplete.</summary>
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    public bool Ok { get => _ok; set => Set(ref _ok, value); }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Raises on every assignment, even when the value is unchanged.
    /// </summary>
    void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string n = "")
    { field = value; Raise(n); }
}

/// <summary>
/// Scans one site read-only: connects, measures connect time, walks the tree up to a given depth
/// counting files, bytes and the newest modification time, and looks for well-known markers.
/// </summary>
public static class FleetHealth
{
    // marker names looked for in the top-level listing
    static readonly string[] Markers = { "wp-config.php", "wp-login.php", "index.php", ".htaccess", "wp-content" };

    public static async Task ScanSiteAsync(FleetRow row, string? password, int depth,
        TransferFilter filter, CancellationToken ct)
    {
        // Started before the client is created, so Ms covers creation plus connect.
        var sw = Stopwatch.StartNew();
        row.Status = L10n.T("bağlanıyor...");
        try
        {
            IRemoteClient client = RemoteClientFactory.Create(row.Site, password);
            try
            {
                await client.ConnectAsync(ct);
                row.Ms = sw.ElapsedMilliseconds;
                // An empty RemotePath falls back to the server's working directory after login.
                var root = string.IsNullOrWhiteSpace(row.Site.RemotePath)
                    ? await client.GetWorkingDirectoryAsync(ct)
                    : RemotePath.Normalize(row.Site.RemotePath);
                row.Status = L10n.T("taranıyor...");
                long bytes = 0; int files = 0; DateTime? newest = null;
                var found = new List<string>();
                // Totals are accumulated through callbacks across the recursion. Newest keeps the
                // latest time and ignores null.
                bool full = await Measure(client, root, filter, depth, 0, found,
                    b => bytes += b, () => files++,
                    t => { if (t is { } tt && (newest is null || tt > newest)) newest = tt; }, ct);
                row.Bytes = bytes; row.Files = files; row.Newest = newest;
                // Marker names match case-insensitively against root-level names only.
                var markers = Markers.Where(m => found.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
                row.Notes = (markers.Count > 0 ? string.Join(", ", markers) : L10n.T("belirteç yok")) + (full ? "" : "  ⚠ tarama eksik");
                // Ok means the site connected. An incomplete scan still counts as up and is
                // flagged only in Notes.
                row.Ok = true;
                row.Status = L10n.T("✓ ayakta");
                try { await client.DisconnectAsync(); } catch { }   // graceful QUIT; errors are ignored
            }
            finally { if (client != null) await client.DisposeAsync(); }
        }
        catch (OperationCanceledException) { row.Status = L10n.T("iptal"); }
        catch (Exception ex) { row.Ok = false; row.Status = "✖ " + Short(SessionSecretMask.MaskAll(ex.Message)); }
    }

    // Walks sub-folders up to maxDepth levels. Returns false when any folder could not be listed
    // or was left out because of the depth limit.
    static async Task<bool> Measure(IRemoteClient client, string dir, TransferFilter filter,
        int maxDepth, int depth, List<string> foundNames, Action<long> addBytes, Action addFile,
        Action<DateTime?> seeTime, CancellationToken ct)
    {
        IReadOnlyList<RemoteEntry> entries;
        // A listing failure returns false instead of throwing, so one unreadable folder does not
        // fail the whole site.
        try { entries = await client.ListAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { return false; }          // folder could not be listed: scan incomplete
        bool full = true;
        foreach (var f in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Names are recorded before filtering, so filtered entries and links still count as
            // markers.
            if (depth == 0) foundNames.Add(f.Name);
            if (filter.Skip(f) || f.IsLink) continue;               // filtered entries and links are not counted (cycle protection)
            if (f.IsDirectory)
            {
                // Depth 0 is the root. With maxDepth 2, folders two levels down are listed but
                // their subfolders are not, which makes the result false.
                if (depth < maxDepth)
                    full &= await Measure(client, f.FullPath, filter, maxDepth, depth + 1, foundNames,
                                          addBytes, addFile, seeTime, ct).ConfigureAwait(false);
                else full = false;       // depth limit reached: scan incomplete
            }
            else { addBytes(f.Size); addFile(); seeTime(f.Modified); }
        }
        // This is false if any folder below was unreadable or cut off by depth.
        return full;
    }

    /// <summary>
    /// Longer messages keep 48 characters plus the ellipsis.
    /// </summary>
    static string Short(string m) => m.Length <= 48 ? m : m[..48] + "…";

    /// <summary>Resolve a password without prompting (anonymous e-mail, key sites, the saved password).
    /// null = the password has to be asked for.</summary>
    public static string? ResolvePassword(Site s)
    {
        // Anonymous sites never read the saved password.
        if (s.Login == LoginMethod.Anonymous) return App.Settings.AnonymousEmail;
        // key site: a missing password is passed on as empty
        if (s.UsesKeyAuth) return Secrets.Unprotect(s.PasswordProtected) ?? "";
        // An empty saved password counts as none, so the caller has to prompt.
        var k = Secrets.Unprotect(s.PasswordProtected);
        return string.IsNullOrEmpty(k) ? null : k;
    }
}
