using System.IO;

namespace ObnoTra.Services;

/// <summary>
/// Olay sesleri: transfer bitti / hata / sıra bitti / bağlandı / kesildi. Ayar başına
/// özel wav dosyası (yoksa standart ses). Çalma başarısız olursa olay SESSİZCE atlanır
/// (uygulama ses yüzünden durmasın).
/// </summary>
public static class Sounds
{
    public enum Event { Connected, Disconnected, TransferDone, TransferError, QueueDone }

    /// <summary>Olayın ayar süzgeci + özel dosya yolu + varsayılan sistem sesine göre çal.</summary>
    public static void Play(Settings s, Event ev)
    {
        // The master switch is checked before the per-event setting.
        if (!s.PlaySounds) return;
        // Any event not listed uses the queue-done setting and file.
        var (on, file) = ev switch
        {
            Event.Connected => (s.SoundConnected, s.SoundConnectedFile),
            Event.Disconnected => (s.SoundDisconnected, s.SoundDisconnectedFile),
            Event.TransferDone => (s.SoundTransferDone, s.SoundTransferDoneFile),
            Event.TransferError => (s.SoundTransferError, s.SoundTransferErrorFile),
            _ => (s.SoundQueueDone, s.SoundQueueDoneFile),
        };
        if (!on) return;
#if WINDOWS
        try
        {
            // A blank or missing file path falls back to the system sound instead of failing.
            if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
            {
                using var p = new System.Media.SoundPlayer(file);
                p.Play();   // asenkron
                return;
            }
            // Dosya yoksa olaya uygun PC sesi (hata ≠ onay tınısı; sıra/bitiş daha belirgin).
            switch (ev)
            {
                case Event.TransferError: System.Media.SystemSounds.Hand.Play(); break;
                case Event.QueueDone: System.Media.SystemSounds.Asterisk.Play(); break;
                case Event.Connected: System.Media.SystemSounds.Beep.Play(); break;
                case Event.Disconnected: System.Media.SystemSounds.Exclamation.Play(); break;
                // TransferDone lands here and shares the Asterisk sound with QueueDone.
                default: System.Media.SystemSounds.Asterisk.Play(); break;
            }
        }
        catch { /* ses başarısız — sessizce atla */ }
#endif
    }
}
