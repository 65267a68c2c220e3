/*
 * Lists the sites on a hosting control panel and creates or removes per-site access for them,
 * recording each granted account in Site Manager. There are two routes: the agent route calls
 * PanelAgent with the host and SSH port, while the API route goes through an IPanelApi client
 * built from a PanelApiConnection. Connect fills the grid rows, and on the API route it also fills
 * _apiSites keyed by domain. Apply and Revoke then work on the ticked rows and depend on that
 * state. Changing the panel kind discards the rows and the client, so Connect has to be run again
 * before Apply or Revoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Panels;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>Add-Host via a server panel — through the obnoTra agent or the panel's
/// management API (cPanel/WHM, DirectAdmin, Plesk): log in → list the domains → per
/// domain create a scoped FTP access and fold it into Site Manager.</summary>
public partial class PanelImportWindow : Window
{
    /// <summary>
    /// Counts from the most recent Apply run, reset at its start; a site counts as Updated when a
    /// Site Manager entry with the same host|domain key already existed before the grant.
    /// </summary>
    public int Added { get; private set; }
    public int Updated { get; private set; }
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// When set, Apply and Revoke take the API branch and look sites up in _apiSites. Kind_Changed,
    /// an agent-mode Connect and closing the window all dispose it and reset it to null.
    /// </summary>
    private IPanelApi? _api;                      // null ⇒ the obnoTra agent
    private PanelApiConnection? _apiConn;
    private string _panel = "";                   // hestia / cloudpanel / cyberpanel / directadmin / cpanel / whm / plesk
    /// <summary>
    /// Filled only by an API-mode Connect, one entry per domain; a repeated domain overwrites the
    /// earlier entry. Apply and Revoke index it by row domain, and a missing key fails only that
    /// row.
    /// </summary>
    private readonly Dictionary<string, PanelApiSite> _apiSites = new();
    private readonly Action<LogLevel, string> _log;

    /// <summary>
    /// Index 0, or -1 when nothing is selected, means the agent route; every other index is mapped
    /// by ApiKind.
    /// </summary>
    private bool IsAgent => KindBox.SelectedIndex <= 0;

    public PanelImportWindow(Action<LogLevel, string> log)
    {
        InitializeComponent();
        ObnoTra.Services.L10n.Apply(this);
        _log = log;
        Grid.ItemsSource = _rows;
        Closed += (_, _) =>
        {
            _api?.Dispose();
            _api = null;
        };
        HostBox.Text = App.Settings.LastPanelHost;
        // A failure while ensuring the key is shown in the status line, but the install command
        // and key text are still filled in afterwards.
        Loaded += async (_, _) =>
        {
            try { await PanelAgent.EnsureKeyAsync(CancellationToken.None); }
            catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
            InstallBox.Text = PanelAgent.InstallCommand();
            KeyText.Text = ObnoTra.Services.L10n.T("obnoTra ajan anahtarı (genel):") + " " + PanelAgent.PublicKeyLine +
                "  ·  " + ObnoTra.Services.L10n.T("özel anahtar yalnız bu makinede:") + " " + PanelAgent.PrivateKeyPath;
            if (!PanelAgent.HasKey) SetupExpander.IsExpanded = true;
        };
    }

    private void Kind_Changed(object s, SelectionChangedEventArgs e)
    {
        if (ApiRow is null) return;                // during InitializeComponent
        ApiRow.Visibility = IsAgent ? Visibility.Collapsed : Visibility.Visible;
        SetupExpander.Visibility = IsAgent ? Visibility.Visible : Visibility.Collapsed;
        MintBtn.Visibility = !IsAgent && ApiKind == PanelApiKind.Plesk ? Visibility.Visible : Visibility.Collapsed;
        PortLabel.Text = IsAgent ? ObnoTra.Services.L10n.T("SSH portu") : ObnoTra.Services.L10n.T("Port");
        // Overwrites any port typed earlier on every kind switch: 22 for the agent, otherwise the
        // default port for the selected API kind.
        PortBox.Text = IsAgent ? "22" : PanelApi.DefaultPort(ApiKind).ToString();
        // Pre-fills the user only when the box is empty: root for WHM, admin for Plesk, and blank
        // for the other kinds.
        if (!IsAgent && string.IsNullOrWhiteSpace(ApiUserBox.Text))
            ApiUserBox.Text = ApiKind == PanelApiKind.Whm ? "root" : ApiKind == PanelApiKind.Plesk ? "admin" : "";
        // The listed sites and the client belong to the previous kind, so both are dropped and the
        // buttons stay disabled until the next Connect.
        _rows.Clear();
        _api?.Dispose(); _api = null; _apiSites.Clear();
        ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = false;
    }

    /// <summary>
    /// Any index not listed falls to Plesk, so index 4 gives Plesk; index 0 also lands here, but
    /// IsAgent keeps ApiKind from being used on the agent route.
    /// </summary>
    private PanelApiKind ApiKind => KindBox.SelectedIndex switch
    {
        1 => PanelApiKind.DirectAdmin,
        2 => PanelApiKind.CPanel,
        3 => PanelApiKind.Whm,
        _ => PanelApiKind.Plesk,
    };

    /// <summary>Plesk: creates a REST key from the admin password and fills the key
    /// field — the password itself is never stored.</summary>
    private async void Mint_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Host and port are validated before the password prompt, so bad input never reaches
            // the dialog; the thrown message ends up in the status line.
            var (host, port) = Target();
            string? pw = InputDialog.AskPassword(this, "Plesk", ObnoTra.Services.L10n.T("Plesk yönetici parolası (yalnız API anahtarı üretmek için; saklanmaz)"));
            if (string.IsNullOrEmpty(pw)) return;
            var c = new PanelApiConnection(PanelApiKind.Plesk, host, port, string.IsNullOrWhiteSpace(ApiUserBox.Text) ? "admin" : ApiUserBox.Text.Trim(), "", true, false, 21);
            StatusText.Text = ObnoTra.Services.L10n.T("API anahtarı üretiliyor...");
            // The minted key goes into the token box, so the next Connect on the API route picks
            // it up without retyping.
            ApiTokenBox.Password = await PleskApi.MintKeyAsync(c, pw, _log, CancellationToken.None);
            StatusText.Text = ObnoTra.Services.L10n.T("API anahtarı üretildi (yalnız bu oturumda bellekte).");
        }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
    }

    /// <summary>
    /// Throws InvalidOperationException with a localized message instead of returning a sentinel,
    /// and callers show it in the status line. A port text of " 2222 " is trimmed and accepted,
    /// while "0", "70000" or "abc" are rejected.
    /// </summary>
    private (string host, int port) Target()
    {
        string host = HostBox.Text.Trim();
        if (host.Length == 0) throw new InvalidOperationException(ObnoTra.Services.L10n.T("Sunucu adı boş."));
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
            throw new InvalidOperationException(ObnoTra.Services.L10n.T("SSH portu geçersiz."));
        return (host, port);
    }

    private void CopyInstall_Click(object s, RoutedEventArgs e)
    {
        // A clipboard failure is swallowed and the status line is left as it was.
        try { Clipboard.SetText(InstallBox.Text); StatusText.Text = ObnoTra.Services.L10n.T("Kurulum satırı panoya kopyalandı."); }
        catch { /* clipboard busy */ }
    }

    /// <summary>List the panel's sites — through the obnoTra agent or one of the
    /// panel's own APIs — and preselect the ones that don't yet carry a obnoTra
    /// access grant.</summary>
    private async void Connect_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var (host, port) = Target();
            ConnectBtn.IsEnabled = false;
            StatusText.Text = ObnoTra.Services.L10n.T("Bağlanılıyor...");
            _rows.Clear();
            _apiSites.Clear();

            if (IsAgent)
            {
                // Drops any API client left over, so that Apply and Revoke take the agent branch
                // afterwards.
                _api?.Dispose(); _api = null;
                var info = await PanelAgent.InfoAsync(host, port, CancellationToken.None, _log);
                var list = await PanelAgent.ListAsync(host, port, CancellationToken.None, _log);
                _panel = info.Panel;
                // Rows are sorted by domain; the Row constructor ticks only the sites that are not
                // yet granted.
                foreach (var x in list.Sites.OrderBy(x => x.Domain))
                    _rows.Add(new Row(x));
                StatusText.Text = string.Format(ObnoTra.Services.L10n.T("{0} {1} · ajan {2} · {3} site"), PanelName(info.Panel), info.Version, info.Agent, list.Sites.Count);
                _log(LogLevel.Info, string.Format(ObnoTra.Services.L10n.T("Panel ajanı: {0} ({1}) — {2} site listelendi."), PanelName(info.Panel), host, list.Sites.Count));
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ApiUserBox.Text) || ApiTokenBox.Password.Length == 0)
                    throw new InvalidOperationException(ObnoTra.Services.L10n.T("API kullanıcısı ve anahtarı gerekli."));
                // The FTP port falls back to 21 when the box is not a positive integer, so "abc"
                // or "0" gives 21 and "2121" gives 2121.
                _apiConn = new PanelApiConnection(ApiKind, host, port, ApiUserBox.Text.Trim(),
                    ApiTokenBox.Password, true, false, int.TryParse(FtpPortBox.Text, out var fp) && fp > 0 ? fp : 21);
                _api?.Dispose();
                _api = PanelApi.Create(_apiConn, _log);
                string ver = await _api.TestAsync(CancellationToken.None);
                var sites = await _api.ListSitesAsync(CancellationToken.None);
                // The lower-cased enum name matches the PanelName keys; for example CPanel becomes
                // "cpanel", which is shown as cPanel.
                _panel = ApiKind.ToString().ToLowerInvariant();
                // Granted state on the API route comes from Site Manager, not from the panel: host
                // h and domain d are looked up as "h|d". Apply and Revoke search for the same key.
                var granted = App.Sites.Root.AllSites().Where(x => x.Source == "panel")
                    .Select(x => x.SourceKey).ToHashSet();
                foreach (var x in sites.OrderBy(x => x.Domain))
                {
                    _apiSites[x.Domain] = x;
                    // API sites are wrapped as agent entries with Ftp set and Sftp unset, so their
                    // Method column shows FTPS.
                    _rows.Add(new Row(new PanelAgent.SiteEntry
                    {
                        Domain = x.Domain, User = x.Owner, Path = x.DocRoot, Sftp = false, Ftp = true,
                        Granted = granted.Contains(host + "|" + x.Domain),
                    }));
                }
                StatusText.Text = string.Format(ObnoTra.Services.L10n.T("{0} · {1} site"), ver, sites.Count);
                _log(LogLevel.Info, string.Format(ObnoTra.Services.L10n.T("Panel API: {0} ({1}) — {2} site listelendi."), ver, host, sites.Count));
            }
            // The suggested folder name is written only when the box is empty, so a name the user
            // typed is kept across reconnects.
            if (string.IsNullOrWhiteSpace(FolderBox.Text))
                FolderBox.Text = PanelName(_panel) + " — " + host;
            App.Settings.LastPanelHost = host;
            try { App.Settings.Save(); } catch { /* host just isn't remembered */ }
            // Apply and Revoke become available only when at least one site was listed.
            ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = _rows.Count > 0;
        }
        catch (Exception ex)
        {
            // The masked message is both shown and logged, and the setup section is opened after
            // any connect failure.
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Error, string.Format(ObnoTra.Services.L10n.T("Panel ajanı hatası: {0}"), SessionSecretMask.UserMessage(ex)));
            SetupExpander.IsExpanded = true;
        }
        finally { ConnectBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Unknown identifiers fall back to a generic localized label, so a panel id the agent reports
    /// but this map lacks still gets a readable name.
    /// </summary>
    private static string PanelName(string p) => p switch
    {
        "hestia" => "Hestia", "cloudpanel" => "CloudPanel", "cyberpanel" => "CyberPanel",
        "directadmin" => "DirectAdmin", "cpanel" => "cPanel", "whm" => "WHM", "plesk" => "Plesk",
        "aapanel" => "aaPanel", "virtualmin" => "Virtualmin", "ispconfig" => "ISPConfig", _ => ObnoTra.Services.L10n.T("Panel"),
    };

    /// <summary>Create or refresh a scoped FTP access (agent or panel API) on every
    /// selected site and fold the returned account into Site Manager under a folder
    /// named after the host, tagged Source="panel" so a later Revoke can remove exactly
    /// these sites again.</summary>
    private async void Apply_Click(object s, RoutedEventArgs e)
    {
        // The selection is taken as a snapshot before any await, so ticking boxes while the loop
        // runs has no effect on this run.
        List<Row> sel = _rows.Where(r => r.Selected).ToList();
        if (sel.Count == 0) { StatusText.Text = ObnoTra.Services.L10n.T("Site seçilmedi."); return; }
        try
        {
            var (host, port) = Target();
            ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = false;
            // Uses the same fallback folder name as Connect when the box was cleared afterwards.
            var folder = App.Sites.GetOrCreateFolder(
                string.IsNullOrWhiteSpace(FolderBox.Text) ? PanelName(_panel) + " — " + host : FolderBox.Text.Trim());
            int ok = 0, fail = 0;
            Updated = Added = 0;
            foreach (var r in sel)
            {
                StatusText.Text = string.Format(ObnoTra.Services.L10n.T("Erişim veriliyor: {0}"), r.Domain);
                try
                {
                    // Checked before the grant call, because the Apply calls below create or
                    // refresh the entry and would otherwise make every site count as existing.
                    bool existed = App.Sites.Root.AllSites().Any(x => x.Source == "panel" && x.SourceKey == host + "|" + r.Domain);
                    string proto, user;
                    // The API branch needs both the client and its connection; otherwise the agent
                    // grants access using the host and port from the form.
                    if (_api is not null && _apiConn is not null)
                    {
                        var grant = await _api.EnsureFtpAccountAsync(_apiSites[r.Domain], CancellationToken.None);
                        PanelApi.Apply(App.Sites, _apiConn, _apiSites[r.Domain], grant, folder);
                        proto = grant.Protocol; user = grant.User;
                    }
                    else
                    {
                        var grant = await PanelAgent.GrantAsync(host, port, r.Domain, CancellationToken.None, _log);
                        PanelAgent.Apply(App.Sites, host, port, PanelName(_panel), r.E, grant, folder);
                        proto = grant.Protocol; user = grant.User;
                    }
                    // Only a grant that completed without throwing updates the counters, the row
                    // state and the log.
                    if (existed) Updated++; else Added++;
                    r.E.Granted = true;
                    r.Refresh();
                    ok++;
                    // The protocol picks the log note: "sftp" gets the key-based wording, and any
                    // other protocol gets the account-with-password wording.
                    _log(LogLevel.Info, string.Format(ObnoTra.Services.L10n.T("Panel: {0} → {1} {2}@{3} ({4})"), r.Domain, proto.ToUpperInvariant(), user, host, proto == "sftp" ? ObnoTra.Services.L10n.T("anahtar, parola yok") : ObnoTra.Services.L10n.T("siteye özel hesap, parola şifreli")));
                }
                catch (Exception ex)
                {
                    // A failing site is counted and logged, and the loop moves on to the remaining
                    // sites.
                    fail++;
                    _log(LogLevel.Error, string.Format(ObnoTra.Services.L10n.T("Panel: {0} erişim verilemedi — {1}"), r.Domain, SessionSecretMask.UserMessage(ex)));
                }
            }
            // Site Manager is saved once after the loop, even when every site failed.
            App.Sites.Save();
            StatusText.Text = string.Format(ObnoTra.Services.L10n.T("{0} site eklendi/güncellendi, {1} başarısız. Site Yöneticisi klasörü: {2}"), ok, fail, folder.Name);
        }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
        finally { ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = _rows.Count > 0; }
    }

    /// <summary>Remove server access again on every ticked site, and delete the
    /// matching Site Manager entries.</summary>
    private async void Revoke_Click(object s, RoutedEventArgs e)
    {
        List<Row> sel = _rows.Where(r => r.Selected).ToList();
        if (sel.Count == 0) { StatusText.Text = ObnoTra.Services.L10n.T("Site seçilmedi."); return; }
        // Any answer other than Yes cancels the run before anything is contacted.
        if (GalnozoMessage.Show(this, string.Format(ObnoTra.Services.L10n.T("{0} sitede obnoTra erişimi (anahtar/hesap) sunucudan kaldırılacak ve Site Yöneticisi kayıtları silinecek. Devam?"), sel.Count), "obnoTra",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            var (host, port) = Target();
            ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = false;
            int n = 0;
            foreach (var r in sel)
            {
                try
                {
                    // The server-side revoke runs first. If it throws, the Site Manager entry and
                    // the row state are left untouched for that site.
                    if (_api is not null) await _api.RevokeAsync(_apiSites[r.Domain], CancellationToken.None);
                    else await PanelAgent.RevokeAsync(host, port, r.Domain, CancellationToken.None, _log);
                    // Only the first entry with the matching host|domain key is removed.
                    var site = App.Sites.Root.AllSites().FirstOrDefault(
                        x => x.Source == "panel" && x.SourceKey == host + "|" + r.Domain);
                    if (site is not null) App.Sites.Remove(site);
                    r.E.Granted = false;
                    r.Refresh();
                    n++;
                }
                catch (Exception ex) { _log(LogLevel.Error, string.Format(ObnoTra.Services.L10n.T("Panel: {0} geri alınamadı — {1}"), r.Domain, SessionSecretMask.UserMessage(ex))); }
            }
            App.Sites.Save();
            StatusText.Text = string.Format(ObnoTra.Services.L10n.T("{0} sitede erişim geri alındı."), n);
            // The count covers only the sites where the revoke succeeded.
            _log(LogLevel.Warn, string.Format(ObnoTra.Services.L10n.T("Panel: {0} sitede obnoTra erişimi geri alındı ({1})."), n, host));
        }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
        finally { ApplyBtn.IsEnabled = RevokeBtn.IsEnabled = _rows.Count > 0; }
    }

    /// <summary>One panel site as a checkable grid row.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public PanelAgent.SiteEntry E { get; }
        private bool _selected;
        /// <summary>
        /// A new row starts ticked exactly when the site has no access yet.
        /// </summary>
        public Row(PanelAgent.SiteEntry e) { E = e; _selected = !e.Granted; }
        public bool Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }
        public string Domain => E.Domain;
        public string User => E.User;
        public string Path => E.Path;
        /// <summary>
        /// SFTP takes precedence over FTP; a dash is shown when neither is set.
        /// </summary>
        public string Method => E.Sftp ? "SFTP" : E.Ftp ? "FTPS" : "—";
        public string Access => E.Granted ? L10n.T("var") : L10n.T("yok");
        /// <summary>
        /// Only Access is re-announced, because Apply and Revoke change Granted on the shared entry
        /// but leave Selected as it was.
        /// </summary>
        public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Access)));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
