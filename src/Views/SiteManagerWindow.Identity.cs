/*
 * Fills and writes the identity tab: gateway login, per-site proxy, OTP mode, ACCT, host command
 * and post-login commands, with SiteIdentityForm doing the storing. LoadIdentity fills the
 * controls inside Quiet and reads stored secrets with Secrets.Unprotect. ApplyIdentityUi enables
 * fields by protocol, gateway kind and proxy mode. Combo and checkbox changes call WriteIdentity
 * and re-apply those rules, text edits only write, and each password box has its own handler, so
 * secrets are stored apart from the other fields.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Kimlik sekmesi: FTP ağ geçidi, proxy, OTP/ACCT ve oturum sonrası komutlar.</summary>
public partial class SiteManagerWindow
{
    /// <summary>Kimlik sekmesini sitenin kayıtlı değerleriyle doldurur; genel proxy seçeneğinin
    /// etiketinde genel ayar görünür.</summary>
    private void LoadIdentity()
    {
        var s = _current; if (s == null) return;
        var id = s.Options?.GatewayLogin;
        Quiet(() =>
        {
            SelectTag(GwKindBox, SiteIdentityForm.GatewayKind(s));
            GwHostBox.Text = id?.Host ?? "";
            GwPortBox.Text = id?.Port?.ToString() ?? "";
            GwUserBox.Text = id?.User ?? "";
            // A null result from Unprotect shows as an empty box.
            GwPassBox.Password = Secrets.Unprotect(id?.PasswordProtected) ?? "";

            var custom = s.Options?.ProxyOverride;
            // The first proxy-mode row is the global choice. Its caption names the app-wide proxy
            // type, or says there is none.
            var globalHint = App.Settings.ProxyType == ProxyKind.None ? L10n.T("yok") : ProxyResolver.Label(App.Settings.ProxyType);
            ((ComboBoxItem)ProxyModeBox.Items[0]).Content = GlobalLabel(globalHint);
            SelectTag(ProxyModeBox, SiteIdentityForm.ProxyMode(s));
            // A stored proxy type that does not normalize shows as Socks5 in the combo.
            SelectTag(ProxyTypeBox, OptionValues.Normalize(custom?.Type, OptionValues.ProxyType) ?? "Socks5");
            ProxyHostBox.Text = custom?.Host ?? "";
            ProxyPortBox.Text = custom?.Port?.ToString() ?? "";
            ProxyUserBox.Text = custom?.User ?? "";
            ProxyPassBox.Password = Secrets.Unprotect(custom?.PasswordProtected) ?? "";

            SelectTag(OtpBox, SiteIdentityForm.OtpMode(s));
            AcctBox.Password = Secrets.Unprotect(s.Options?.AcctProtected) ?? "";
            HostCmdBox.IsChecked = s.Options?.HostCommand == true;
            PostLoginBox.Text = SiteIdentityForm.PostLoginText(s);
            // The skipped-lines note starts hidden and appears only after an edit in
            // PostLogin_Changed.
            PostLoginStatus.Visibility = Visibility.Collapsed;
        });
        ApplyIdentityUi();
    }

    private void ApplyIdentityUi()
    {
        var s = _current; if (s == null) return;
        var ftp = SiteConnForm.IsFtp(s.Protocol);
        IdFtpNote.Visibility = ftp ? Visibility.Collapsed : Visibility.Visible;
        // An empty gateway selection is treated as "None".
        var kind = TagOf(GwKindBox) ?? "None";
        Enable(ftp, GwKindBox, OtpBox, AcctBox, HostCmdBox, PostLoginBox);
        // Host and port are needed for any gateway kind other than None.
        Enable(ftp && kind != "None", GwHostBox, GwPortBox);
        // Kullanıcı/parola yalnız ağ geçidine ayrıca giriş isteyen türlerde.
        Enable(ftp && SiteIdentityForm.GatewayNeedsLogin(kind), GwUserBox, GwPassBox);
        // The warnings are computed from the stored site, so they reflect the last write.
        GwPlainWarn.Visibility = SiteIdentityForm.PlainGatewayWarning(s) ? Visibility.Visible : Visibility.Collapsed;
        var targetFault = SiteIdentityForm.GatewayTargetError(s);
        GwTargetWarn.Text = targetFault ?? "";
        GwTargetWarn.Visibility = targetFault == null ? Visibility.Collapsed : Visibility.Visible;
        // Custom proxy fields are usable only in Custom mode.
        Enable(TagOf(ProxyModeBox) == "Custom", ProxyTypeBox, ProxyHostBox, ProxyPortBox, ProxyUserBox, ProxyPassBox);
        // Protokole uymayan proxy türleri seçilemez.
        foreach (var item in ProxyTypeBox.Items.OfType<ComboBoxItem>())
            item.IsEnabled = SiteIdentityForm.ProxyTypeApplies(item.Tag as string ?? "", s.Protocol);
    }

    private void WriteIdentity()
    {
        var s = _current;
        if (s == null || _loadingForm) return;
        // The non-secret identity fields are written together from the controls. ParsePort turns
        // empty or invalid port text into null.
        SiteIdentityForm.SetGateway(s, TagOf(GwKindBox), GwHostBox.Text, ParsePort(GwPortBox.Text), GwUserBox.Text);
        // An unset proxy mode is stored as Global.
        SiteIdentityForm.SetProxyMode(s, TagOf(ProxyModeBox) ?? "Global");
        SiteIdentityForm.SetProxy(s, TagOf(ProxyTypeBox), ProxyHostBox.Text, ParsePort(ProxyPortBox.Text), ProxyUserBox.Text);
        SiteIdentityForm.SetOtpMode(s, TagOf(OtpBox));
        SiteIdentityForm.SetHostCommand(s, HostCmdBox.IsChecked == true);
    }

    private void Id_Selected(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        // Choosing a proxy mode by hand counts as a route choice and lifts an import's route lock.
        if (s == ProxyModeBox) RouteChosen();
        WriteIdentity(); ApplyIdentityUi();
    }

    private void Id_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        WriteIdentity(); ApplyIdentityUi();
    }

    private void Id_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        WriteIdentity();
    }

    private void GwPass_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // The gateway password is handed to SiteIdentityForm on every change.
        SiteIdentityForm.SetGatewayPassword(_current, GwPassBox.Password);
    }

    private void ProxyPass_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        SiteIdentityForm.SetProxyPassword(_current, ProxyPassBox.Password);
    }

    private void Acct_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        SiteIdentityForm.SetAcct(_current, AcctBox.Password);
    }

    private void PostLogin_Changed(object s, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // SetPostLogin stores the lines it accepts and returns the ones it skipped. These are
        // listed under the box joined by " · ", and the note is hidden when nothing was skipped.
        var skipped = SiteIdentityForm.SetPostLogin(_current, PostLoginBox.Text);
        PostLoginStatus.Text = skipped.Count == 0 ? "" : L10n.T("Kaydedilmeyen satırlar:") + " " + string.Join(" · ", skipped);
        PostLoginStatus.Visibility = skipped.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
