/*
 * Data types for the macro script pipeline: a compiled program with its commands and line-numbered
 * errors, a single command with its arguments and source line, and the counters a run fills in.
 */
namespace ObnoTra.Services.Scripting;

/// <summary>DSL derleme hatası: satır numarası + kullanıcı mesajı.</summary>
public sealed record ScriptError(int Line, string Message);

public sealed class ScriptProgram
{
    public List<ScriptCommand> Commands { get; } = new();
    public List<ScriptError> Errors { get; } = new();
    public bool Ok => Errors.Count == 0;
}

/// <summary>Tek komut: işlem + satır numarası + ham metin.</summary>
public sealed class ScriptCommand
{
    public required ScriptOp Op { get; init; }
    public List<string> Args { get; init; } = new();
    public required int Line { get; init; }
    public required string Raw { get; init; }      // hata ileti/günlük bağlamı
    /// <summary>Blok sonu (-1 = yok).</summary>
    public int BlockEnd { get; set; } = -1;

    /// <summary>
    /// A missing argument reads as an empty string instead of throwing, so Arg(2) on a two-argument
    /// command gives an empty string.
    /// </summary>
    public string Arg(int i) => i < Args.Count ? Args[i] : "";
    /// <summary>
    /// Every argument is checked and case is ignored, so --ONAYLA matches --onayla.
    /// </summary>
    public bool HasFlag(string flag) => Args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Bir makro çalıştırmasının özeti.</summary>
public sealed class ScriptResult
{
    public int Uploaded;
    public int Downloaded;
    public int Deleted;
    public int Renamed;
    public int Created;
    public int Failed;
    public int Skipped;
    public int Blocked;          // güvenlik nedeniyle engellenen işlemler
    public int Timestamped;      // tarihi eşitlenen dosyalar
    public bool Aborted;
    public string? AbortReason;

    /// <summary>
    /// Skipped items do not make a run fail; only an abort, a failure or a blocked operation does.
    /// </summary>
    public bool Ok => !Aborted && Failed == 0 && Blocked == 0;
    /// <summary>
    /// The timestamp, blocked and abort parts are added only when they apply, so a clean run ends
    /// at the error count.
    /// </summary>
    public string Summary =>
        string.Format(L10n.T("{0} yüklendi, {1} indirildi, {2} klasör, {3} yeniden adlandırıldı, "), Uploaded, Downloaded, Created, Renamed)
        + string.Format(L10n.T("{0} silindi, {1} atlandı, {2} hata"), Deleted, Skipped, Failed)
        + (Timestamped > 0 ? string.Format(L10n.T(", {0} dosyanın tarihi eşitlendi"), Timestamped) : "")
        + (Blocked > 0 ? string.Format(L10n.T(", {0} güvenlik nedeniyle engellendi"), Blocked) : "")
        + (Aborted ? " — DURDURULDU: " + AbortReason : "");
}
