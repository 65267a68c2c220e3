using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// The settings round trip of the Options window (GlobalOptionsWindow) where it has no WPF in
/// it: what WriteSettings stores and Save writes comes back from Load for LoadFrom, the column
/// pages store through PaneColumns, and a restored backup (ImportSettingsFrom) takes only the
/// appearance settings. The window itself and its page search run only under WPF.
/// </summary>
[Collection("AppSettings")]
public sealed class OptionsTests : IDisposable
{
    private readonly string _dir = ServerProcess.TempDir("obnotra-options-");

    public OptionsTests()
    {
        AppPaths.UseDataDir(Path.Combine(_dir, "data"));
        App.Settings = new Settings();
    }

    public void Dispose()
    {
        Secrets.Lock();
        App.Settings = new Settings();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void What_the_window_saves_comes_back_on_the_next_load()
    {
        Settings.Load();   // Save writes only after a Load, as at start-up
        var st = new Settings
        {
            Startup = StartupAction.ShowSiteManager,
            LinkResolve = LinkResolveMode.AlwaysFolder,
            Overwrite = OverwriteRule.Smart,
            SmartSameSizeUnknownTime = OverwriteRule.Skip,
            DateTimeFormat = DateTimeStyle.Iso,
            ShortcutScheme = "Norton",
            ShortcutOverrides = new() { ["Refresh"] = "Ctrl+R", ["Find"] = "" },
            LocalColumns = PaneColumns.ForStorage(new PaneColumnLayout
                { Visible = ["Size", "Name", "Modified"], Widths = new() { ["Size"] = 90, ["Type"] = 120 } }, false),
            EditorColorScheme = "Custom",
            EditorCustomColors = new EditorColorScheme { Background = "#101010", Keyword = "#FF8800" },
            ProxyType = ProxyKind.Socks5, ProxyHost = "127.0.0.1", ProxyPort = 1081, ProxyPass = "gizli",
            SpeedScheduleFrom = Bandwidth.TryParse(" 9:05", out var from) ? from.ToString("hh\\:mm") : "",
        };
        st.Save();

        var file = File.ReadAllText(AppPaths.SettingsFile);
        Assert.Contains("\"AlwaysFolder\"", file);      // enums by name
        Assert.DoesNotContain("gizli", file);            // only the protected proxy password

        var back = Settings.Load();
        Assert.Equal(StartupAction.ShowSiteManager, back.Startup);
        Assert.Equal(LinkResolveMode.AlwaysFolder, back.LinkResolve);
        Assert.Equal(OverwriteRule.Smart, back.Overwrite);
        Assert.Equal(OverwriteRule.Skip, back.SmartSameSizeUnknownTime);
        Assert.Equal(DateTimeStyle.Iso, back.DateTimeFormat);
        Assert.Equal("Ctrl+R", back.ShortcutOverrides["Refresh"]);
        Assert.Equal("", back.ShortcutOverrides["Find"]);
        Assert.Equal("#FF8800", back.EditorCustomColors.Keyword);
        Assert.Equal("gizli", back.ProxyPass);
        Assert.Equal("09:05", back.SpeedScheduleFrom);
        // The Listeleme page shows what Effective gives: the stored order, hidden widths dropped.
        var cols = PaneColumns.Effective(back, false);
        Assert.Equal(["Size", "Name", "Modified"], cols.Visible);
        Assert.False(cols.Widths.ContainsKey("Type"));
        Assert.Equal(90, cols.Widths["Size"]);
    }

    [Fact]
    public void A_restored_backup_changes_only_the_appearance_settings()
    {
        var other = new Settings
        {
            Theme = "System", SizeFormat = SizeFormat.Bytes, NaturalSort = false, Language = "xx",
            GlobalMaxConcurrent = 40, IncludeMasks = "*.exe",
        };
        var local = new Settings { GlobalMaxConcurrent = 3, SizeFormat = SizeFormat.Adaptive, ProxyPass = "yerel" };
        local.KnownHostKeys["127.0.0.1:22"] = "ssh-ed25519 AAAA";

        // The window's import path: the backup file, read with enums by name or number, then the
        // local state kept (GlobalOptionsWindow.ImportSettingsFrom).
        var opt = new JsonSerializerOptions();
        opt.Converters.Add(new JsonStringEnumConverter());
        var fresh = JsonSerializer.Deserialize<Settings>(SettingsImportGuard.BackupJson(other), opt)!;
        SettingsImportGuard.PreserveLocal(fresh, local);

        Assert.Equal(SizeFormat.Bytes, fresh.SizeFormat);   // enums in the backup are numbers
        Assert.False(fresh.NaturalSort);
        Assert.Equal(3, fresh.GlobalMaxConcurrent);
        Assert.Equal("", fresh.IncludeMasks);
        Assert.Equal("ssh-ed25519 AAAA", fresh.KnownHostKeys["127.0.0.1:22"]);
        Assert.Equal("yerel", fresh.ProxyPass);
        Assert.Equal(local.Language, fresh.Language);       // an unknown language is refused
    }
}
