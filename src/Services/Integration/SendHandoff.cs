/*
 * Funnels concurrent "send" launches for the same user and site into one process over a named
 * pipe. Join first tries to forward the caller's paths to a running collector as a length-prefixed
 * message; if no server answers, it tries to create the first pipe instance and become the
 * collector. The collector's CollectAsync accepts one client at a time and opens a fresh server
 * instance after each accept. It decodes each message and turns the entries into local paths until
 * the idle time, the total time or the path cap ends the loop. Encode and Decode share one layout:
 * a marker int, a count, then length-prefixed UTF-8 strings.
 */
namespace ObnoTra.Services.Integration;

/// <summary>
/// "Gönder" isteklerini tek bir çalışan örnekte toplar: ilk süreç adlandırılmış kanalda
/// toplayıcı olur, aynı anda gelen diğer çağrılar yollarını ona iletip çıkar.
/// </summary>
public static class SendHandoff
{
    /// <summary>
    /// Checked against the frame's length prefix before the body buffer is allocated, so a bogus
    /// prefix cannot force a large allocation.
    /// </summary>
    private const int MaxMessageBytes = 4 * 1024 * 1024;                    // tek mesajın en çoğu (hatalı/kötücül istemci)

    /// <summary>
    /// Kullanıcıya ve siteye özgü kanal adı (kullanıcı SID'i ile site kimliğinin SHA-256 özetinden).
    /// </summary>
    public static string PipeName(Guid siteId)
    {
        string user;
        // The account SID is preferred; if it is missing or the lookup throws, the user name is
        // used instead.
        try { user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
        catch { user = Environment.UserName; }
        // The same user and site always hash to the same name, so their launches meet on one pipe.
        // The 24 hex characters keep 96 bits of the digest.
        string h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(user + "|" + siteId.ToString("N")))).Substring(0, 24);
        return "obnoTra-send-" + h;
    }

    public static byte[] Encode(IReadOnlyList<string> paths)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable; ToArray runs inside the block, after Flush.
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
        {
            w.Write(0x43494331);                                        // biçim imi
            w.Write(paths.Count);
            foreach (string p in paths)
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(p);
                w.Write(b.Length);
                // Written as an int32 byte count plus raw bytes, not BinaryWriter's string format,
                // because Decode reads entries back with ReadInt32 and ReadBytes.
                w.Write(b);
            }
            w.Flush();
            return ms.ToArray();
        }
    }

    public static List<string>? Decode(byte[] data)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(data), System.Text.Encoding.UTF8);
            // A wrong marker returns null. Truncated input throws inside the try and also ends as
            // null.
            if (r.ReadInt32() != 0x43494331) return null;
            int n = r.ReadInt32();
            // The count limit matches the collector's cap on gathered paths.
            if (n is < 0 or > StartupArgs.MaxPaths) return null;
            var list = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                int len = r.ReadInt32();
                // Each entry must be 1 to 131068 bytes; empty entries make the whole message
                // invalid.
                if (len is <= 0 or > (1 << 17) - 4) return null;
                byte[] b = r.ReadBytes(len);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // this check is what catches truncation.
                if (b.Length != len) return null;
                list.Add(System.Text.Encoding.UTF8.GetString(b));
            }
            // Trailing bytes after the last entry reject the whole message.
            return r.BaseStream.Position == r.BaseStream.Length ? list : null;
        }
        catch { return null; }
    }

    /// <summary>Yolları çalışan toplayıcıya iletir; bağlanamazsa false döner.</summary>
    public static bool TryForward(string pipeName, IReadOnlyList<string> paths, int timeoutMs = 250)
    {
        try
        {
            using var c = new System.IO.Pipes.NamedPipeClientStream(".", pipeName,
                System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.CurrentUserOnly);
            // If no server accepts within the timeout, Connect throws and the method returns
            // false, so the caller can try to become the collector.
            c.Connect(timeoutMs);
            byte[] body = Encode(paths);
            using var w = new BinaryWriter(c, System.Text.Encoding.UTF8, true);
            // This outer frame (int32 length, then body) is what CollectAsync reads: exactly 4
            // bytes, then len bytes.
            w.Write(body.Length);
            w.Write(body);
            w.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Kanalın ilk örneğini açarak toplayıcı olmayı dener; kanal zaten varsa ya da açılamazsa null döner.
    /// </summary>
    public static Collector? TryBecomeCollector(string pipeName)
    {
        // FirstPipeInstance makes creation fail when another process already owns the name, so at
        // most one collector exists per name.
        try { return new Collector(pipeName, NewServer(pipeName, first: true)); }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets the next instance open while the previous connection is still
    /// being read.
    /// </summary>
    private static System.IO.Pipes.NamedPipeServerStream NewServer(string name, bool first) => new(
        name, System.IO.Pipes.PipeDirection.In, System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
        System.IO.Pipes.PipeTransmissionMode.Byte,
        System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly
        | (first ? System.IO.Pipes.PipeOptions.FirstPipeInstance : System.IO.Pipes.PipeOptions.None));

    /// <summary>
    /// Önce yolları iletmeyi, olmazsa toplayıcı olmayı dener; en çok dört deneme yapılır.
    /// </summary>
    public static (bool Forwarded, Collector? Collector) Join(string pipeName, IReadOnlyList<string> paths)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // The first try waits only 60 ms, so a lone launcher becomes collector quickly. If two
            // launchers both fail to forward, one wins FirstPipeInstance and the other forwards to
            // it on a later round.
            if (TryForward(pipeName, paths, attempt == 0 ? 60 : 250)) return (true, null);
            if (TryBecomeCollector(pipeName) is { } c) return (false, c);
        }
        // After four failed rounds the caller has neither forwarded its paths nor become the
        // collector.
        return (false, null);
    }

    /// <summary>
    /// Kanalın sunucu ucunu tutan ve diğer süreçlerden gelen yolları toplayan nesne.
    /// </summary>
    public sealed class Collector : IDisposable
    {
        private readonly string _name;
        private System.IO.Pipes.NamedPipeServerStream? _server;
        internal Collector(string name, System.IO.Pipes.NamedPipeServerStream first)
        { _name = name; _server = first; }

        /// <summary>
        /// Boşta kalma süresi ya da toplam süre dolana dek gelen bağlantılardaki yerel yolları toplar;
        /// geçersiz istek ve yolları sayar.
        /// </summary>
        public async Task<(List<string> Paths, int Rejected)> CollectAsync(int idleMs = 700, int totalMs = 8000, CancellationToken ct = default)
        {
            var got = new List<string>();
            int rejected = 0;
            // The deadline caps the whole session, while idleMs restarts for each wait.
            var deadline = DateTime.UtcNow.AddMilliseconds(totalMs);
            while (DateTime.UtcNow < deadline && got.Count < StartupArgs.MaxPaths)
            {
                // _server is null after reopening failed, so no more clients can be accepted.
                if (this._server is not { } srv) break;
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Example: with idleMs 700 and 300 ms left, the wait is 300 ms; it is never below
                // 1 ms. A timeout or cancellation of ct ends the loop with what was gathered.
                cts.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(idleMs, Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds))));
                try { await srv.WaitForConnectionAsync(cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // Sonraki istemci için yeni sunucu örneği hemen açılır.
                try { this._server = SendHandoff.NewServer(this._name, false); } catch { this._server = null; }
                try
                {
                    // Disposes the accepted instance even when a continue below leaves early.
                    using (srv)
                    {
                        using var rcts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // Each client gets two seconds to deliver its whole frame.
                        rcts.CancelAfter(2000);
                        var lenBuf = new byte[4];
                        await srv.ReadExactlyAsync(lenBuf, rcts.Token).ConfigureAwait(false);
                        int len = BitConverter.ToInt32(lenBuf);
                        if (len is <= 0 or > MaxMessageBytes) { rejected++; continue; }
                        var buf = new byte[len];
                        await srv.ReadExactlyAsync(buf, rcts.Token).ConfigureAwait(false);
                        var req = SendHandoff.Decode(buf);
                        if (req == null) { rejected++; continue; }
                        foreach (string url in req)
                        {
                            // One entry that cannot be resolved counts as a rejection, but the
                            // rest of the message is still processed.
                            string? lp = StartupArgs.LocalPath(url, out _);
                            if (lp == null) { rejected++; continue; }
                            // Duplicates are compared ignoring case. Paths past MaxPaths are
                            // dropped, and the loop condition then stops accepting.
                            if (!got.Contains(lp, StringComparer.OrdinalIgnoreCase) && got.Count < StartupArgs.MaxPaths) got.Add(lp);
                        }
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException or OperationCanceledException) { rejected++; continue; }
            }
            return (got, rejected);
        }

        /// <summary>
        /// Nulling _server makes repeated calls do nothing.
        /// </summary>
        public void Dispose() { try { _server?.Dispose(); } catch { } _server = null; }
    }
}
