namespace ObnoTra.Services.Remote;

/// <summary>Sunucunun desteklediği ek posix-dosya komutları (symlink,
/// chown, chgrp). NumericIdsOnly: sahip/grup yalnız sayısal kimlik olarak
/// kabul edilir. Note: kullanıcıya gösterilecek açıklama.</summary>
public sealed record RemoteExtrasSupport(
    bool Symlink,
    bool Chown,
    bool Chgrp,
    bool NumericIdsOnly,
    string Note);

/* Ek komutları yeniden bağlanan istemcinin üzerinden yürütür; yazan
   komutlar yalnız aynı bağlantı kuşağında gönderilir. */
internal sealed class ReconnectingExtras : IRemoteExtras
{
    readonly ReconnectingClient rc;
    /// <summary>
    /// This value is captured at construction. Writes run only while the connection is still in
    /// this generation, and reads use whatever connection is current.
    /// </summary>
    readonly long generation;
    public ReconnectingExtras(ReconnectingClient rc, long generation)
    { this.rc = rc; this.generation = generation; }
    /// <summary>
    /// The inner client is unwrapped on every call, so after a reconnect the new connection is
    /// used. An inner client without IRemoteExtras throws InvalidCastException.
    /// </summary>
    static IRemoteExtras X(IRemoteClient inner) => (IRemoteExtras)RemoteClientChain.Unwrap(inner);
    public Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct) =>
        rc.ReadInnerAsync((i, t) => X(i).GetExtrasAsync(t), ct);
    public Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct) =>
        rc.WriteInnerIfGenerationAsync(generation, (i, t) => X(i).CreateSymlinkAsync(target, linkPath, t), ct);
    public Task SetOwnerAsync(string path, string owner, string group, CancellationToken ct) =>
        rc.WriteInnerIfGenerationAsync(generation, (i, t) => X(i).SetOwnerAsync(path, owner, group, t), ct);
}
