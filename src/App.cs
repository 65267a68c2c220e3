using ObnoTra.Services;

namespace ObnoTra;

/// <summary>
/// The program's shared state, compiled in both targets. The GUI loads it at start-up; the
/// command-line program works on these defaults (Settings.Save does nothing before Load).
/// </summary>
public partial class App
{
    public static Settings Settings { get; set; } = new();
    public static SiteStore Sites { get; set; } = new();
    public static TaskStore Tasks { get; set; } = new();
    public static TransferQueue Queue { get; } = new();
    public static string Version => AppInfo.FullVersion;
}
