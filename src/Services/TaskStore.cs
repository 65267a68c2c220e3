using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
#if WINDOWS
using System.Windows;
using ObnoTra.Views;
#endif

namespace ObnoTra.Services;

/// Bir görev satırı (Görevler listesi tek satırdır): KAYNAK (Yerel↔Site) ⇄ HEDEF(ler) + ZAMANLAMA + KAPSAM + SEÇENEK.
public sealed class ScheduledTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = L10n.T("Yeni görev");
    /// ANA KAYNAK site; <see cref="SourceIsSite"/> true ise kaynak site, false ise Yerel disk.
    public Guid SiteId { get; set; }
    /// true=kaynak <see cref="SiteId"/> sitesi; false=Yerel.
    public bool SourceIsSite { get; set; }
    public TaskKind Kind { get; set; }
    /// Eşitle/Dağıt/Yedek: hedef SİTELER.
    public List<Guid> TargetSiteIds { get; set; } = new();
    /// Yerel dizin.
    public string LocalPath { get; set; } = "";
    public string? LocalRootPin { get; set; }
    /// Sitedeki dizin.
    public string RemotePath { get; set; } = "/";
    public bool OnlyChanged { get; set; } = true;
    /// Yedek: tutulacak arşiv sayısı.
    public int KeepCount { get; set; } = 7;
    /// Yedek: arşivi sıkıştır.
    public bool Compress { get; set; } = true;
    /// Şifreli yedek: kasa dizini.
    public string VaultPath { get; set; } = "/obnotra-kasa";
    /// Şifreli yedek: kasa sitesi.
    public Guid VaultSiteId { get; set; }
    /// Kasa şifresi (korumalı biçimde).
    public string? VaultPasswordProtected { get; set; }
    /// Yedek rotasyonu: tutulacak günlük, haftalık ve aylık arşiv sayıları.
    public int KeepDaily { get; set; } = 7;
    public int KeepWeekly { get; set; } = 4;
    public int KeepMonthly { get; set; } = 6;
    /// HARİÇ kalıpları.
    public string Excludes { get; set; } = "";
    public string Time { get; set; } = "03:00";   // HH:mm
    public bool Daily { get; set; } = true;
    public bool[] Days { get; set; } = new bool[7]; // Pzt..Paz, daily=false iken
    public bool Enabled { get; set; } = true;
    public bool ReportExtras { get; set; }
    public bool AutoFix { get; set; }
    public CompareMode Compare { get; set; } = CompareMode.SizeAndTime;
    public DateTime? LastRun { get; set; }
    public bool? LastOk { get; set; }
    public string LastMessage { get; set; } = "";
    public bool LastFailureSeen { get; set; }
    /// Hazırlık uyarısı (kaydedilmez).
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PreflightMessage { get; set; }

    // ---- Türetilmiş görünüm ----
    [JsonIgnore] public string LastResultLabel => LastOk switch
    {
        true => L10n.T("Başarılı"),
        false => string.IsNullOrEmpty(LastMessage) ? L10n.T("BAŞARISIZ") : L10n.T("BAŞARISIZ — ") + LastMessage,
        _ => "—",
    };
    [JsonIgnore] public string KindLabel => Kind switch
    {
        TaskKind.SyncUpload => L10n.T("Eşitle ↑ (yerel→site)"),
        TaskKind.SyncDownload => L10n.T("Eşitle ↓ (site→yerel)"),
        TaskKind.Distribute => L10n.T("Dağıt (çok siteye)"),
        TaskKind.Backup => L10n.T("Yedek (tarihli arşiv)"),
        TaskKind.Verify => L10n.T("Doğrula (filo bütünlük denetimi)"),
        TaskKind.VaultBackup => L10n.T("Şifreli yedek (kasaya)"),
        _ => Kind.ToString(),
    };
    [JsonIgnore] public string LastRunLabel => LastRun is { } d ? DateFmt.ShortDateTime(d) : "—";
    [JsonIgnore] public string ScheduleLabel => (Daily ? L10n.T("Her gün") : DaysLabel()) + " " + Time;

    private string DaysLabel()
    {
        string[] names = [L10n.T("Pzt"), L10n.T("Sal"), L10n.T("Çar"), L10n.T("Per"), L10n.T("Cum"), L10n.T("Cmt"), L10n.T("Paz")];
        // The length check keeps a shorter Days array read from JSON from throwing; missing days
        // count as unselected.
        var sel = Enumerable.Range(0, 7).Where(i => i < Days.Length && Days[i]).Select(i => names[i]);
        return sel.Any() ? string.Join(",", sel) : L10n.T("(gün yok)");
    }

    /// <summary>Verilen anın tarihini <see cref="Time"/> HH:mm ile birleştirir; etkin değilse veya zaman/gün geçersizse null.</summary>
    public DateTime? TodayScheduled(DateTime now)
    {
        if (!Enabled) return null;
        // DayOfWeek counts Sunday as 0, so shifting by 6 modulo 7 makes Monday 0 and Sunday 6 to
        // match Days. For example, Sunday (0) becomes 6 and Monday (1) becomes 0.
        int dow = ((int)now.DayOfWeek + 6) % 7; // Pzt=0
        if (!Daily && !(dow < Days.Length && Days[dow])) return null;
        if (!TimeSpan.TryParse(Time, out var t)) return null;
        // This only combines the date with the parsed time and never moves to another day. For
        // example, "03:00" on any moment of a date gives 03:00 of that same date, even if that
        // time has already passed.
        return now.Date + t;
    }
}

public sealed class TaskStore
{
    public List<ScheduledTask> Tasks { get; private set; } = new();
    // Enum'lar metin olarak yazılır ("Distribute" gibi).
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// If the file does not exist, the current Tasks list is kept as is.
    /// </summary>
    public void Load()
    {
        string p = AppPaths.TasksFile;
        try
        {
            // A file containing JSON null gives an empty list instead of a null Tasks.
            if (File.Exists(p)) Tasks = JsonSerializer.Deserialize<List<ScheduledTask>>(File.ReadAllText(p), JsonOpts) ?? new();
        }
        catch
        {
            // Sessizce boş listeye düşmek SONRAKİ Save() ile tüm görevleri siler —
            // bozuk dosyayı .bozuk-<tarih> olarak KORU.
            try { if (File.Exists(p)) File.Copy(p, p + ".bozuk-" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), true); }
            catch { }
            // The reset happens only after the copy attempt, and a failed copy is ignored.
            Tasks = new();
        }
    }

    /// <summary>
    /// The lock is static, so saves from every TaskStore instance are serialized against the same
    /// file.
    /// </summary>
    private static readonly object SaveLock = new();
    public bool Save()
    {
        // Başarısızlık "false" + LastSaveError ile bildirilir.
        lock (SaveLock)
        {
            try
            {
                string p = AppPaths.TasksFile;
                // Writing to a temp file and then replacing the target means a failed write leaves
                // the previous tasks file untouched.
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Tasks, JsonOpts));
                File.Move(tmp, p, true);
                return true;
            }
            catch (Exception ex)
            {
                LastSaveError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// This holds the message of the most recent failed save; a successful save leaves it
    /// unchanged.
    /// </summary>
    public string? LastSaveError { get; private set; }

#if WINDOWS
    /// <summary>Save() false dönerse kullanıcıyı uyar.</summary>
    public bool SaveOrWarn(System.Windows.Window? owner = null)
    {
        if (Save()) return true;
        string msg = string.Format(ObnoTra.Services.L10n.T("Görevler kaydedilemedi; değişiklikleriniz KALICI OLMADI.\n\n{0}\n\nDosya: {1}"), LastSaveError, AppPaths.TasksFile);
        // Errors while showing the message are swallowed so the caller still gets false.
        try { if (owner is not null) GalnozoMessage.Show(owner, msg, L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error); else GalnozoMessage.Show(msg, L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
        return false;
    }
#endif
}
