/*
 * Keeps router TCP mappings for a configured port range and reuses one discovered device across
 * calls. EnsureAsync, run one at a time under a semaphore, discovers the device and reads the
 * external IP on first use, then maps each port in the capped range not yet recorded, retrying a
 * failed port once. ReleaseAllAsync deletes every recorded mapping and empties the record. All
 * state is static and shared by the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Etkin kip için UPnP port eşleyici: [ActivePortMin..ActivePortMax] (en çok <see cref="MaxPorts"/>) yönlendiricide eşlenir, dış IP okunur. Hata ana akışı bozmaz (false + log).</summary>
public static class UpnpMapper
{
    /// <summary>
    /// Lets only one EnsureAsync run at a time, so discovery and updates to Mapped do not
    /// interleave.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);
    /// <summary>
    /// Cached after the first successful discovery; a failed discovery leaves it null, so the next
    /// call tries again.
    /// </summary>
    private static Upnp.Device? _device;
    /// <summary>
    /// Holds ports the router accepted, used both to skip repeat adds and to know what to delete.
    /// </summary>
    private static readonly HashSet<int> Mapped = new();
    /// <summary>Tek seferde en çok eşlenecek port (yönetici büyük aralıkla yanlışlıkla yönlendiriciyi boğmasın).</summary>
    public const int MaxPorts = 32;

    /// <summary>
    /// Set only when the device is first found; stays null if that query failed or returned no
    /// clean IPv4.
    /// </summary>
    public static string? ExternalIp { get; private set; }

    /// <summary>Etkin mod açıldığında tüm kontrol/veri portlarını (aralık) eşle. Hata ana akışı bozmaz: log + false.</summary>
    public static async Task<bool> EnsureAsync(Settings s, string targetHost, Action<LogLevel, string>? log, CancellationToken ct)
    {
        // A disabled feature or an unset range returns false before the lock or the network is
        // touched.
        if (s.UpnpEnabled == false || s.ActivePortMin <= 0)
        {
            return false;
        }

        // The wait sits outside the try, so cancellation while waiting propagates to the caller
        // instead of being logged.
        await Lock.WaitAsync(ct);
        try
        {
            if (_device == null)
            {
                _device = await Upnp.DiscoverAsync(s.UpnpDeviceUrl, ct);
                if (_device == null)
                {
                    log?.Invoke(LogLevel.Warn, L10n.T("UPnP: yönlendirici bulunamadı (UPnP kapalı olabilir); etkin kip port eşlemesi yapılamadı."));
                    return false;
                }
                // Failing to read the external IP does not stop the mapping.
                try { ExternalIp = await Upnp.GetExternalIpAsync(_device, ct); } catch { }
            }

            var local = Upnp.LocalIpToward(targetHost);
            var lo = s.ActivePortMin;
            // Max turns a maximum below the minimum into a single port, and Min caps the span at
            // 32: 50000–60000 gives hi = 50031, and 50000–40000 gives hi = 50000.
            var hi = Math.Min(Math.Max(s.ActivePortMin, s.ActivePortMax), lo + MaxPorts - 1);
            var added = 0;
            for (var p = lo; p <= hi; p++)
            {
                if (Mapped.Contains(p))
                {
                    continue;
                }
                async Task<bool> TryMapAsync()
                {
                    // The lease is never below 300 seconds.
                    await Upnp.AddPortMappingAsync(_device!, p, local, "obnoTra etkin kip", Math.Max(300, s.UpnpLeaseSec), ct);
                    // A port is recorded only after the router accepts it.
                    Mapped.Add(p);
                    return true;
                }
                try { await TryMapAsync(); added++; }
                catch (Exception ex1)
                {
                    // Tek port başarısızlığında kısa beklemeyle bir kez daha dene.
                    try
                    {
                        // Cancellation during this pause or the retry is caught below and logged
                        // like any other retry failure.
                        await Task.Delay(120, ct);
                        await TryMapAsync();
                        added++;
                    }
                    catch (Exception ex2)
                    {
                        log?.Invoke(LogLevel.Warn, string.Format(L10n.T("UPnP: port {0} eşlenemedi (iki deneme): {1} / {2}"), p, ex1.Message, ex2.Message));
                    }
                }
            }
            if (added > 0)
            {
                log?.Invoke(LogLevel.Info, string.Format(L10n.T("UPnP: {0} port eşlendi ({1}–{2} → {3}); dış IP {4}."), added, s.ActivePortMin, hi, local, ExternalIp ?? L10n.T("bilinmiyor")));
            }
            // True when any port is mapped, counting earlier calls, even if every port failed this
            // time.
            return Mapped.Count > 0;
        }
        catch (Exception ex)
        {
            // Errors from discovery, including cancellation, are logged and become false.
            log?.Invoke(LogLevel.Warn, "UPnP: " + ex.Message);
            return false;
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>Uygulama kapanırken eşlenen portları sil (hata yutulur).</summary>
    public static async Task ReleaseAllAsync()
    {
        if (_device == null || Mapped.Count == 0)
        {
            return;
        }
        // Iterates over a copy because the loop removes entries from Mapped.
        foreach (var p in Mapped.ToList())
        {
            try
            {
                // Each deletion gets its own 3-second timeout, independent of any caller token.
                using var cts = new CancellationTokenSource(3000);
                await Upnp.DeletePortMappingAsync(_device, p, cts.Token);
            }
            catch { }
            // Removed even when deletion failed, so the set always ends empty; _device is kept.
            Mapped.Remove(p);
        }
    }

    /// <summary>
    /// Exposes the live set rather than a copy.
    /// </summary>
    public static IReadOnlyCollection<int> MappedPorts => Mapped;

    /// <summary>
    /// Clears all cached state, so the next EnsureAsync rediscovers the device.
    /// </summary>
    public static void ResetForTests() { _device = null; Mapped.Clear(); ExternalIp = null; }
}
