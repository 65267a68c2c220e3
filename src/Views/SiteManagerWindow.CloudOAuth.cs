/*
 * Handles the protocol-dependent parts of the site editor: the filter dialog, writing combo-box
 * choices back to the current site, showing SSH-agent, jump-host and cloud controls, and browser
 * authorization for cloud accounts. Every handler acts on _current and returns early while
 * _loadingForm is set, so filling the form never writes back into the site. Imported sites can
 * carry route and identity locks, and RouteChosen and IdentityChosen lift them when the user picks
 * something by hand. While OAuth is waiting, the pending link is stored with its site and
 * protocol, so the copy-link button appears only for the site and cloud type that started the
 * wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using Microsoft.Win32;

namespace ObnoTra.Views;

/// <summary>Filtre, protokole göre arayüz, SSH agent, atlama sunucusu ve bulut (OAuth) hesap işlemleri.</summary>
public partial class SiteManagerWindow
{
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // The site is captured before the modal dialog opens. The status line is refreshed only if
        // that same site is still the one shown.
        var s = _current;
        if (s == null) return;
        // Site filtresi yoksa genel filtreden başlanır.
        var dlg = new FilterWindow(s.Options?.Filter?.Clone() ?? SiteFilter.FromGlobal(App.Settings), s.Options?.Filter == null, s.Protocol)
        { Owner = this };
        // Cancelling leaves the site untouched. Only the Result of an accepted dialog is written,
        // through FilterForm.Apply.
        if (dlg.ShowDialog() != true) return;
        FilterForm.Apply(s, dlg.Result);
        if (ReferenceEquals(s, _current)) UpdateFilterStatus();
    }

    private void CommitForm()
    {
        if (_current == null) return;
        // Combo indexes map straight onto enum values. Math.Max turns the -1 of an empty selection
        // into 0, so no selection becomes the first enum value.
        _current.Protocol = (Protocol)Math.Max(0, ProtoBox.SelectedIndex);
        _current.Login = (LoginMethod)Math.Max(0, LoginBox.SelectedIndex);
        // The Ask login method is mirrored into the AskPassword flag so the two stay in step.
        _current.AskPassword = _current.Login == LoginMethod.Ask;
        // A blank encoding box keeps the site's previous encoding rather than clearing it.
        if (!string.IsNullOrWhiteSpace(EncBox.Text)) _current.Encoding = EncBox.Text.Trim();
        // Port girilmemişse protokolün varsayılanı.
        if (_current.Port <= 0) _current.Port = Site.DefaultPort(_current.Protocol);
        // The agent key box is not bound to the site, so its selection or typed text is read back
        // here too.
        CommitAgentKey();
    }

    private void Name_Changed(object sender, TextChangedEventArgs e)
    {
        // Renames the tree node while the user types, but only when the selected node is the one
        // the form shows. During form loading the name box is being filled, not edited, so nothing
        // is renamed.
        if (_loadingForm || SelectedNode == null || _current == null || !ReferenceEquals(SelectedNode.Tag, _current)) return;
        SiteTreeView.SetSiteName(SelectedNode, NameBox.Text);
    }

    private void ApplyProtoUi(Protocol p)
    {
        // Dropbox, OneDrive and Box share the single authorize button and have no key file. The
        // copy-link button stays visible only while a link is pending for this very site and
        // protocol, so switching site or protocol hides a link that belongs elsewhere.
        var cloud = p is Protocol.Dropbox or Protocol.OneDrive or Protocol.Box;
        DbxAuthBtn.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        CopyAuthLinkBtn.Visibility = cloud && _oauthLink != null
            && _oauthLinkProtocol == p && ReferenceEquals(_current, _oauthLinkSite) ? Visibility.Visible : Visibility.Collapsed;
        if (cloud) DbxAuthBtn.Content = string.Format(L10n.T("{0} hesabına bağlan (tarayıcıda yetkilendir)"), CloudName(p));
        GenKeyBtn.Visibility = KeyBox.Visibility = BrowseKeyBtn.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        // SSH'ye özgü alanlar yalnız SFTP'de.
        AgentLabel.Visibility = AgentRow.Visibility = AgentListBtn.Visibility = AgentKeyLabel.Visibility = AgentKeyBox.Visibility = p == Protocol.Sftp ? Visibility.Visible : Visibility.Collapsed;
        // The passphrase and jump-host fields are SSH-only, so they follow the same SFTP rule as
        // the agent fields above.
        PassphraseLabel.Visibility = PassphraseBox.Visibility = p == Protocol.Sftp ? Visibility.Visible : Visibility.Collapsed;
        JumpLabel.Visibility = JumpBox.Visibility = p == Protocol.Sftp ? Visibility.Visible : Visibility.Collapsed;
        // The enable rules of each tab depend on the protocol, so they are all re-run after the
        // visibility changes.
        ApplyAgentUi();
        ApplyConnUi();
        ApplyIdentityUi();
        ApplyInceUi();
    }

    // ---- SSH ajanı ----------------------------------------------------------

    private void ApplyAgentUi()
    {
        if (_current == null) return;
        // Agent mode counts only for SFTP. For other protocols the stored SshAgent flag is
        // ignored, and the password and key fields stay usable.
        var agent = _current.SshAgent && _current.Protocol == Protocol.Sftp;
        PassBox.IsEnabled = PassphraseBox.IsEnabled = !agent;
        KeyBox.IsEnabled = GenKeyBtn.IsEnabled = BrowseKeyBtn.IsEnabled = !agent;
        PassBox.ToolTip = agent ? L10n.T("SSH agent seçiliyken parola kullanılmaz") : null;
        AgentSourceBox.IsEnabled = AgentKeyBox.IsEnabled = AgentListBtn.IsEnabled = agent;
        // Locked fields are also faded to 0.45 opacity, the same dimming that Gate and Enable use.
        PassBox.Opacity = PassphraseBox.Opacity = KeyBox.Opacity = agent ? 0.45 : 1;
        AgentSourceBox.Opacity = AgentKeyBox.Opacity = agent ? 1 : 0.45;
    }

    private void Agent_Toggled(object s, RoutedEventArgs e)
    {
        if (_loadingForm) return;
        // Switching the agent on or off is a choice made by hand, so it clears an import's
        // identity lock before the controls are re-enabled.
        IdentityChosen();
        ApplyAgentUi();
    }

    /// <summary>Rota elle seçilince içe aktarmadan kalan rota kilidi kalkar.</summary>
    private void RouteChosen()
    {
        var s = _current;
        // Does nothing unless an import left the route lock set.
        if (s == null || !s.RouteNeedsSetup) return;
        _current.RouteNeedsSetup = false;
        InfoText.Text = L10n.T("Rota seçildi; kimlik de seçildiyse site bağlanabilir.");
    }

    /// <summary>Elle yazılan, var olan bir anahtar yolu da kimlik seçimi sayılır.</summary>
    private void KeyBox_TextChanged(object s, TextChangedEventArgs e)
    {
        // SiteShare.KeyPathEntryUnlocks receives the typed path, the loading flag, whether the box
        // has keyboard focus, and File.Exists as the existence test. Only when it returns true
        // does the typed key count as an identity choice.
        if (_current != null && SiteShare.KeyPathEntryUnlocks(KeyBox.Text, _loadingForm,
                KeyBox.IsKeyboardFocusWithin, System.IO.File.Exists))
            IdentityChosen();
    }

    /// <summary>Kimlik (parola, anahtar, agent ya da atlama sunucusu) elle seçilince içe
    /// aktarmadan kalan kimlik kilidi kalkar.</summary>
    private void IdentityChosen()
    {
        var s = _current;
        // Does nothing unless an import left the identity lock set, so repeated calls are
        // harmless.
        if (s == null || !s.IdentityNeedsSetup) return;
        _current.IdentityNeedsSetup = false;
        InfoText.Text = L10n.T("Kimlik yeniden seçildi; site bağlanabilir.");
    }

    private void AgentSource_Changed(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // The index is clamped the same way as in CommitForm, so no selection stores source 0.
        _current.SshAgentSource = (SshAgentSource)Math.Max(0, AgentSourceBox.SelectedIndex);
    }

    private void AgentKey_Commit(object s, RoutedEventArgs e)
    {
        // Fires when the editable key box commits, but not while the form is filling it.
        if (!_loadingForm) CommitAgentKey();
    }

    /// <summary>"(tüm anahtarlar)" → null; bir anahtarsa yalnız SHA256 parmak izi (listelemeden gelen ya da elle yazılan).</summary>
    private void CommitAgentKey()
    {
        if (_current == null) return;
        // A listed item supplies its fingerprint through Tag; otherwise the free text typed into
        // the editable box is used. The all-keys row has an empty Tag, which finds no match below
        // and so stores null.
        var text = (AgentKeyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? AgentKeyBox.Text ?? "";
        // Only the first SHA256 fingerprint in the text is kept. For example, a pasted "ed25519
        // SHA256:abc+/= user" keeps "SHA256:abc+/=" and normalizes it. Text without one stores
        // null.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"SHA256:[A-Za-z0-9+/=]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        _current.SshAgentKey = m.Success ? SshAgentAuth.NormalizeFingerprint(m.Value) : null;
    }

    /// <summary>Anahtar listesi: ilk satır "tüm anahtarlar"; sonra agent'takiler (parmak izi).
    /// Kayıtlı anahtar listede yoksa parmak izi metin olarak korunur.</summary>
    private void FillAgentKeyBox(IReadOnlyList<SshAgentKey>? keys)
    {
        // Filling the list raises selection events, so _loadingForm is raised while it runs. It is
        // restored to its earlier value rather than cleared, so a call from inside LoadForm does
        // not end that load early.
        var was = _loadingForm;
        _loadingForm = true;
        try
        {
            AgentKeyBox.Items.Clear();
            const string AgentAllKeys = "Tümü (sırayla)";
            // The first row stands for all agent keys. Its empty Tag is what CommitAgentKey turns
            // into null.
            AgentKeyBox.Items.Add(new ComboBoxItem { Content = L10n.T(AgentAllKeys), Tag = "" });
            // Keys marked unsupported are still listed, for information, but cannot be selected.
            if (keys != null) foreach (var k in keys)
                    AgentKeyBox.Items.Add(new ComboBoxItem { Content = k + (k.Supported ? "" : L10n.T("  (bu sürümde desteklenmiyor)")), Tag = k.Fingerprint, IsEnabled = k.Supported });
            var cur = _current?.SshAgentKey;
            // An empty saved key selects the all-keys row. A saved fingerprint that is not in the
            // list, for example before the agent has been listed, is kept as editable text so
            // CommitAgentKey can store it again.
            if (string.IsNullOrEmpty(cur)) AgentKeyBox.SelectedIndex = 0;
            else
            {
                var hit = AgentKeyBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == cur);
                if (hit != null) AgentKeyBox.SelectedItem = hit;
                else { AgentKeyBox.SelectedIndex = -1; AgentKeyBox.Text = cur; }
            }
        }
        finally { _loadingForm = was; }
    }

    private async void AgentList_Click(object s, RoutedEventArgs e)
    {
        // The site is captured before the await. A result that arrives after the user has moved to
        // another site is then dropped rather than shown in the wrong form.
        var site = _current; if (site == null) return;
        var src = (SshAgentSource)Math.Max(0, AgentSourceBox.SelectedIndex);
        // The button stays disabled during the listing. The finally block re-applies the agent
        // rules, which re-enable it, if the same site is still shown.
        AgentListBtn.IsEnabled = false;
        try
        {
            // Listing runs on a thread-pool thread so the window stays responsive. The await
            // resumes on the UI thread, where the controls are touched.
            var keys = await Task.Run(() => SshAgentAuth.ListKeys(src));
            if (site != _current) return;
            FillAgentKeyBox(keys);
            InfoText.Text = keys.Count == 0 ? "Agent'ta anahtar yok (ya da agent kilitli)."
                : $"Agent'ta {keys.Count} anahtar bulundu.";
        }
        catch (Exception ex)
        {
            // Messages pass through SessionSecretMask.UserMessage. Agent-specific errors are shown
            // as they are; any other exception gets a prefix saying the agent could not be read.
            if (site == _current) InfoText.Text = (ex is SshAgentException ? SessionSecretMask.UserMessage(ex)
                : L10n.T("Agent okunamadı: ") + SessionSecretMask.UserMessage(ex));
        }
        finally
        {
            if (site == _current) ApplyAgentUi();
        }
    }

    // ---- Atlama sunucusu ----------------------------------------------------

    private void FillJumpBox()
    {
        // This uses the same save-and-restore guard as FillAgentKeyBox, so filling the box does
        // not trigger Jump_Changed.
        var was = _loadingForm;
        _loadingForm = true;
        try
        {
            JumpBox.Items.Clear();
            // Row 0, with a null Tag, means no jump host. Jump_Changed reads that null back as a
            // direct connection.
            JumpBox.Items.Add(new ComboBoxItem { Content = L10n.T("Yok (doğrudan bağlan)"), Tag = null });
            // With no site selected, only the no-jump-host row is offered.
            if (_current == null) { return; }
            // Yalnız SFTP siteler, kendisi hariç; ad sırasıyla.
            var candidates = App.Sites.Root.AllSites()
                .Where(x => x.Protocol == Protocol.Sftp && x.Id != _current.Id)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);
            // Each row shows the name and user@host:port, and keeps the site's Guid in Tag.
            foreach (var s in candidates)
                JumpBox.Items.Add(new ComboBoxItem { Content = $"{s.Name}  ({s.Username}@{s.Host}:{s.Port})", Tag = s.Id });
            var id = _current.JumpSiteId;
            // Both null and Guid.Empty mean no jump host.
            if (id == null || id == Guid.Empty) { JumpBox.SelectedIndex = 0; return; }
            var hit = JumpBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is Guid g && g == id);
            // A saved Id that matches no candidate, because the site was deleted or is no longer
            // SFTP, gets a placeholder row carrying that Id. The saved reference stays selected
            // until the user picks another.
            if (hit == null) { hit = new ComboBoxItem { Content = L10n.T("(silinmiş site — yeniden seçin)"), Tag = id }; JumpBox.Items.Add(hit); }
            JumpBox.SelectedItem = hit;
        }
        finally { _loadingForm = was; }
    }

    private void Jump_Changed(object s, SelectionChangedEventArgs e)
    {
        // Elle seçilen atlama sunucusu rota ve kimlik kilidini kaldırır.
        if (_loadingForm || _current == null) return;
        // The null Tag of the no-jump-host row becomes a null JumpSiteId.
        _current.JumpSiteId = (JumpBox.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        // Only a real jump host counts as a chosen route. Picking "none" still counts as an
        // identity choice.
        if (_current.JumpSiteId is { } j && j != Guid.Empty) RouteChosen();
        IdentityChosen();
    }

    /// <summary>
    /// Any protocol other than OneDrive or Box is named Dropbox.
    /// </summary>
    private static string CloudName(Protocol p) => p switch { Protocol.OneDrive => "OneDrive", Protocol.Box => "Box", _ => "Dropbox" };

    /// <summary>Yetkilendirme bağlantısını site yarışlarından ayır: yalnız o sitenin o bulut protokolü okunabilir/kopyalanabilir.</summary>
    private void ShowAuthLink(Site site, Protocol protocol, string url, bool browserOpened) => Dispatcher.Invoke(() =>
    {
        // Runs through Dispatcher.Invoke so the controls are updated on the UI thread, whatever
        // thread the OAuth callback uses. The link is stored with its site and protocol even while
        // another site is shown, so ApplyProtoUi can show the button again when the user returns.
        _oauthLinkSite = site;
        _oauthLinkProtocol = protocol;
        _oauthLink = url;
        CopyAuthLinkBtn.Visibility = ReferenceEquals(site, _current) && site.Protocol == protocol
            ? Visibility.Visible : Visibility.Collapsed;
        // The browser-failed hint is shown only to the matching site and protocol.
        if (!browserOpened && ReferenceEquals(site, _current) && site.Protocol == protocol)
            InfoText.Text = L10n.T("Tarayıcı açılamadı. Bağlantıyı kopyalayıp tarayıcıda açın.");
    });

    private void ClearAuthLink(Site site)
    {
        // Clears only a link that this site owns, so one site's finishing flow cannot remove a
        // link another site is still waiting on.
        if (!ReferenceEquals(site, _oauthLinkSite)) return;
        _oauthLink = null;
        _oauthLinkSite = null;
        _oauthLinkProtocol = null;
        CopyAuthLinkBtn.Visibility = Visibility.Collapsed;
    }

    private void CopyAuthLink_Click(object s, RoutedEventArgs e)
    {
        // Copies only when the shown site and protocol match the pending link.
        if (_oauthLink == null || _current == null || !ReferenceEquals(_current, _oauthLinkSite)
            || _current.Protocol != _oauthLinkProtocol) return;
        try
        {
            // A clipboard failure is shown in a warning box instead of escaping the click handler.
            SecureClipboard.SetText(_oauthLink);
            InfoText.Text = L10n.T("Yetkilendirme bağlantısı kopyalandı. 5 dakika içinde tarayıcıda açın.");
        }
        catch (Exception ex)
        {
            GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Bağlantı kopyalanamadı"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Bulut hesabını tarayıcıda yetkilendirir: Dropbox burada, OneDrive/Box ortak
    /// <see cref="CloudAuthAsync"/> akışında.</summary>
    private async void DbxAuth_Click(object s, RoutedEventArgs e)
    {
        if (_current == null) return;
        // OneDrive and Box go through CloudAuthAsync; the rest of this method handles Dropbox.
        if (_current.Protocol is Protocol.OneDrive or Protocol.Box) { await CloudAuthAsync(_current.Protocol); return; }
        // Results are written to the site that started the flow, even if another site is selected
        // while the browser is open. Form controls are touched only while that site is still
        // current.
        var site = _current;
        DbxAuthBtn.IsEnabled = false;
        var old = DbxAuthBtn.Content;
        DbxAuthBtn.Content = L10n.T("Tarayıcı açıldı — Dropbox'ta izin verin...");
        // The HTTP client is disposed when the method returns, after the finally block.
        using var http = CloudHttp.Build(site, () => null);
        try
        {
            // Waits, with no cancellation, until the browser flow returns. The link callback feeds
            // ShowAuthLink so the user can copy the link by hand.
            var r = await DropboxOAuth.AuthorizeAsync(http, CancellationToken.None, (url, browserOpened) => ShowAuthLink(site, Protocol.Dropbox, url, browserOpened));
            site.Username = r.AccountEmail;
            // The refresh token is stored protected in the password slot, and the account email
            // becomes the user name. Host is set to "dropbox", and port 443 is filled in only when
            // no port was set.
            site.PasswordProtected = Secrets.Protect(r.RefreshToken);
            site.Host = "dropbox";
            if (site.Port == 0) site.Port = 443;
            if (ReferenceEquals(site, _current)) PassBox.Password = r.RefreshToken;
            if (ReferenceEquals(site, _current))
            {
                // Setting DataContext to null and back makes every binding re-read the site, so
                // the new user, host and port appear.
                Props.DataContext = null; Props.DataContext = _current;
                InfoText.Text = L10n.T("Dropbox yetkilendirildi: ") + r.AccountEmail;
            }
        }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Dropbox yetkilendirme"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally
        {
            // This always clears this site's pending link and re-enables the button. ApplyProtoUi
            // then rewrites the caption for whichever site is shown; with none shown, the saved
            // caption is put back.
            ClearAuthLink(site);
            DbxAuthBtn.IsEnabled = true;
            if (_current != null) ApplyProtoUi(_current.Protocol); else DbxAuthBtn.Content = old;
        }
    }

    // ---- OneDrive / Box -----------------------------------------------------
    private async Task CloudAuthAsync(Protocol p)
    {
        var name = CloudName(p);
        // The site is captured once so the whole flow writes to the site that started it.
        var site = _current; if (site == null) return;
        DbxAuthBtn.IsEnabled = false;
        var old = DbxAuthBtn.Content;
        DbxAuthBtn.Content = string.Format(L10n.T("Tarayıcı açıldı — {0}'ta izin verin..."), name);
        using var http = CloudHttp.Build(site, () => null);
        try
        {
            // One OAuth flow serves both services, picked by the provider object. The access token
            // is then used once to ask which account signed in.
            var t = await CloudOAuth.AuthorizeAsync(p == Protocol.OneDrive ? OneDriveRemoteClient.Provider : BoxRemoteClient.Provider,
                http, CancellationToken.None,
                (url, browserOpened) => ShowAuthLink(site, p, url, browserOpened));
            var who = p == Protocol.OneDrive
                ? await OneDriveRemoteClient.WhoAmIAsync(http, t.AccessToken, CancellationToken.None)
                : await BoxRemoteClient.WhoAmIAsync(http, t.AccessToken, CancellationToken.None);
            // As with Dropbox, the refresh token goes into the protected password. Host becomes
            // the lowercase service name, "onedrive" or "box", and TLS is turned on.
            site.Username = who;
            site.PasswordProtected = Secrets.Protect(t.RefreshToken);
            site.Host = name.ToLowerInvariant();
            if (site.Port == 0) site.Port = 443;
            site.UseTls = true;
            if (ReferenceEquals(_current, site))
            {
                // Quiet keeps Pass_Changed from running, so it does not store the token a second
                // time or bump SecretsVersion.
                Quiet(() => PassBox.Password = t.RefreshToken ?? "");
                Props.DataContext = null; Props.DataContext = site;
                InfoText.Text = string.Format(L10n.T("{0} yetkilendirildi:"), name) + " " + who;
            }
            // An exception from saving is ignored here; the window saves again when it closes.
            try { App.Sites.Save(); } catch { }
        }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), string.Format(L10n.T("{0} yetkilendirme"), name), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally
        {
            ClearAuthLink(site);
            DbxAuthBtn.IsEnabled = true;
            if (_current != null) ApplyProtoUi(_current.Protocol); else DbxAuthBtn.Content = old;
        }
    }
}
