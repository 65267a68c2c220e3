/*
 * Keeps the backup path of the swap in progress in an AsyncLocal. Begin installs a request, and
 * Current reads it anywhere down that async flow. Disposing the returned scope restores whatever
 * request was set before, so scopes can nest.
 */
namespace ObnoTra.Services.Remote;

/// <summary>Yedeklemeli swap'ın sunucudaki yedek yolu.</summary>
public sealed class SwapBackupRequest
{
    public string? BackupPath { get; set; }
}

/// <summary>AsyncLocal senet: upload akışının async dallanmalarından senet görülür,
/// paralel iki işlemin hangi yedeğe çarpacağı karışmaz.</summary>
public static class SwapBackup
{
    private static readonly System.Threading.AsyncLocal<SwapBackupRequest?> Cur = new();
    public static SwapBackupRequest? Current => Cur.Value;

    public static System.IDisposable Begin(SwapBackupRequest req)
    {
        var prev = Cur.Value;
        Cur.Value = req;
        return new Scope(prev);
    }

    private sealed class Scope(SwapBackupRequest? prev) : System.IDisposable
    {
        public void Dispose() => Cur.Value = prev;
    }
}
