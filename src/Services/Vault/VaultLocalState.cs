using System.Text.Json;

namespace ObnoTra.Services.Vault;

/// <summary>
/// Per-machine record of the snapshots this computer has seen in each vault (id → time), kept
/// under the data folder and never in the vault. Whoever can write the remote folder can delete
/// or roll back snapshots, but cannot change this record: forget and prune refuse while a seen
/// snapshot is missing, and restore warns when a newer one was seen.
/// </summary>
internal static class VaultLocalState
{
    sealed class StateDoc
    {
        public Dictionary<string, DateTime> Seen { get; set; } = new(StringComparer.Ordinal);
    }

    static readonly Lock Gate = new();

    static string FileFor(string vaultId)
    {
        // The id names the file, so only the 32-hex form of ReadConfigsAsync is accepted.
        if (vaultId.Length != 32 || !vaultId.All(char.IsAsciiHexDigitLower)) throw new VaultLocalStateException(L10n.T("Geçersiz kasa kimliği."));
        return Path.Combine(AppPaths.DataDir, "kasa-durum", vaultId + ".json");
    }

    static StateDoc? Read(string vaultId)
    {
        var f = FileFor(vaultId);
        try
        {
            if (!File.Exists(f)) return null;
            return JsonSerializer.Deserialize<StateDoc>(File.ReadAllBytes(f))
                   ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new VaultLocalStateException(string.Format(L10n.T("Bu bilgisayardaki kasa kaydı okunamadı ({0}): {1}"), f, ex.Message));
        }
    }

    static void Write(string vaultId, StateDoc doc)
    {
        var f = FileFor(vaultId);
        // Written beside the target and moved over it, so a crash leaves the old or the new record.
        var tmp = f + ".tmp-" + Environment.ProcessId;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(doc));
            File.Move(tmp, f, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(tmp); } catch { }
            throw new VaultLocalStateException(string.Format(L10n.T("Bu bilgisayardaki kasa kaydı yazılamadı ({0}): {1}"), f, ex.Message));
        }
    }

    /// <summary>Starts (or restarts) tracking with exactly these snapshots.</summary>
    public static void Adopt(string vaultId, IEnumerable<SnapshotDoc> snaps)
    {
        lock (Gate)
        {
            var doc = new StateDoc();
            foreach (var s in snaps) doc.Seen[s.Id] = s.TimeUtc;
            Write(vaultId, doc);
        }
    }

    public static bool Tracks(string vaultId)
    {
        lock (Gate) return Read(vaultId) is not null;
    }

    /// <summary>Adds snapshots to the record. An untracked vault is left untracked: only Adopt
    /// starts a record, so a partial list is never trusted.</summary>
    public static void Seen(string vaultId, IEnumerable<SnapshotDoc> snaps)
    {
        lock (Gate)
        {
            var doc = Read(vaultId);
            if (doc is null) return;
            bool changed = false;
            foreach (var s in snaps)
                if (!doc.Seen.TryGetValue(s.Id, out var t) || t != s.TimeUtc) { doc.Seen[s.Id] = s.TimeUtc; changed = true; }
            if (changed) Write(vaultId, doc);
        }
    }

    public static IEnumerable<string> Known(string vaultId)
    {
        lock (Gate) return Read(vaultId)?.Seen.Keys.ToList() ?? [];
    }

    /// <summary>Drops snapshots that were deleted on purpose (forget, acknowledged loss).</summary>
    public static void Forgot(string vaultId, IEnumerable<string> ids)
    {
        lock (Gate)
        {
            var doc = Read(vaultId);
            if (doc is null) return;
            bool changed = false;
            foreach (var id in ids) changed |= doc.Seen.Remove(id);
            if (changed) Write(vaultId, doc);
        }
    }

    /// <summary>Time of the newest snapshot still on record; MinValue when none.</summary>
    public static DateTime NewestUtc(string vaultId)
    {
        lock (Gate)
        {
            var doc = Read(vaultId);
            return doc is null || doc.Seen.Count == 0 ? DateTime.MinValue : doc.Seen.Values.Max();
        }
    }
}

/// <summary>Bu bilgisayardaki kasa kaydı okunamadı ya da yazılamadı.</summary>
public class VaultLocalStateException(string message) : Exception(message);

/// <summary>Bu bilgisayarda bu kasanın kaydı yok: silme/budama öncesi görünen yedekler benimsenmeli.</summary>
public sealed class VaultLocalStateMissingException() : VaultLocalStateException(
    L10n.T("Bu bilgisayarda bu kasanın yerel kaydı yok; kasadan silinmiş ya da geri alınmış yedekler fark edilemez. Silme ve budama için önce kasada şu an görünen yedekleri kaydedin (benimseyin)."));
