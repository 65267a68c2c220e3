/*
 * Drives the connection tab. Most setting groups pair a "use global setting" checkbox with their
 * own field, and SiteConnForm stores either a site override or null. LoadConnOptions fills the
 * controls inside Quiet from the site's stored and effective values, ApplyConnUi enables groups by
 * protocol, and WriteConn sends a changed control to the matching SiteConnForm setter. Checkbox
 * and combo changes write and then reload the whole tab so labels and warnings follow; retry text
 * changes only write, so the box being typed in is not refilled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Bağlantı sekmesi: veri bağlantısı, sunucu/aktarım türü, saat dilimi, dizin listesi.</summary>
public partial class SiteManagerWindow
{
    private static string ListSummary(EffectiveSiteOptions e)
    {
        // Builds the summary shown in the list group's global label. With NLST and hidden files
        // on, it gives those two names joined by a comma; with nothing on, it gives the localized
        // "default".
        var parts = new List<string>();
        if (e.UseNlst) parts.Add("NLST");
        if (e.ForceList) parts.Add(L10n.T("LIST'e zorla"));
        if (e.ShowHidden) parts.Add(L10n.T("gizli dosyalar"));
        return parts.Count == 0 ? L10n.T("varsayılan") : string.Join(", ", parts);
    }

    private void LoadConnOptions()
    {
        var s = _current; if (s == null) return;
        // global holds the app-wide values used in the "use global" captions. e holds what the
        // site actually uses, for boxes that show a value either way.
        var global = SiteConnForm.Global();
        var e = SiteOptions.Effective(s, App.Settings);
        Quiet(() =>
        {
            var data = SiteConnForm.SiteDataConnection(s);
            // A null site value means the site follows the global setting, so the checkbox is
            // ticked and the combo shows the global choice.
            DataGlobalBox.IsChecked = data is null;
            DataGlobalBox.Content = GlobalLabel(ShortData(global.DataConnection));
            SelectTag(DataConnBox, data ?? global.DataConnection);
            SelectTag(ServerTypeBox, SiteConnForm.ServerType(s));

            var xfer = SiteConnForm.SiteTransferType(s);
            TransferGlobalBox.IsChecked = xfer is null;
            TransferGlobalBox.Content = GlobalLabel(ShortTransfer(SiteConnForm.TransferName(global.TransferType)));
            SelectTag(TransferBox, xfer ?? SiteConnForm.TransferName(global.TransferType));
            // These two flags have no global checkbox, and an unset option reads as false.
            ListLocalBox.IsChecked = s.Options?.ListingsServerLocal == true;
            AutoTzBox.IsChecked = s.Options?.AutoTimeZone == true;

            ListGlobalBox.IsChecked = SiteConnForm.ListIsGlobal(s);
            ListGlobalBox.Content = GlobalLabel(ListSummary(global));
            NlstBox.IsChecked = e.UseNlst;
            ForceListBox.IsChecked = e.ForceList;
            HiddenBox.IsChecked = e.ShowHidden;

            RetryGlobalBox.IsChecked = SiteConnForm.RetryIsGlobal(s);
            // The caption shows global attempts and delay as "attempts / seconds".
            RetryGlobalBox.Content = GlobalLabel($"{global.RetryAttempts} / {global.RetryDelaySec} {L10n.T("sn")}");
            RetryAttemptsBox.Text = e.RetryAttempts.ToString();
            RetryDelayBox.Text = e.RetryDelaySec.ToString();

            var addr = SiteConnForm.SiteAddressFamily(s);
            AddrGlobalBox.IsChecked = addr is null;
            AddrGlobalBox.Content = GlobalLabel(ShortAddr(global.AddressFamily));
            SelectTag(AddrBox, addr ?? global.AddressFamily);

            var par = SiteConnForm.SiteParentMode(s);
            ParentGlobalBox.IsChecked = par is null;
            ParentGlobalBox.Content = GlobalLabel(ShortParent(global.ParentMode));
            SelectTag(ParentBox, par ?? global.ParentMode);
        });
        // Called after Quiet ends, so the enable rules see the values that were just loaded.
        ApplyConnUi();
    }

    private void ApplyConnUi()
    {
        var s = _current; if (s == null) return;
        var ftp = SiteConnForm.IsFtp(s.Protocol);
        var ip = SiteConnForm.IpApplies(s.Protocol);

        // The note is shown for non-FTP protocols, whose FTP-only groups are disabled below.
        TypeFtpNote.Visibility = ftp ? Visibility.Collapsed : Visibility.Visible;
        Gate(ftp, DataGlobalBox, DataConnBox);
        Gate(ftp, null, ServerTypeBox);
        // Transfer type, time zone and retry apply to every protocol. Gate still locks their
        // fields while the group's global box is ticked.
        Gate(true, TransferGlobalBox, TransferBox);
        Gate(true, null, TimeZoneBox);
        Gate(ftp, null, ListLocalBox, AutoTzBox);
        Gate(ftp, ListGlobalBox, NlstBox, ForceListBox, HiddenBox);
        Gate(true, RetryGlobalBox, RetryAttemptsBox, RetryDelayBox);
        Gate(ip, AddrGlobalBox, AddrBox);
        Gate(SiteConnForm.ParentApplies(s.Protocol), ParentGlobalBox, ParentBox);

        // The machine warning follows the server type currently selected in the combo.
        MachineWarn.Visibility = SiteConnForm.NeedsMachineWarning(TagOf(ServerTypeBox))
            ? Visibility.Visible : Visibility.Collapsed;
        // The active-mode warning uses the site's saved effective data connection, so it reflects
        // the write Conn_Changed made just before.
        ActiveWarn.Visibility = SiteConnForm.NeedsActiveWarning(
                s.Protocol, SiteOptions.Effective(s, App.Settings).DataConnection)
            ? Visibility.Visible : Visibility.Collapsed;
        NlstWarn.Visibility = (NlstBox.IsChecked == true && ftp)
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyXferUi();
    }

    private void WriteConn(object source)
    {
        var s = _current;
        if (s == null || _loadingForm) return;

        // Each control belongs to one group. The group's global box decides whether its setter
        // gets null, meaning follow global, or the combo's tag.
        if (source == DataGlobalBox || source == DataConnBox)
            SiteConnForm.SetDataConnection(s, DataGlobalBox.IsChecked == true ? null : TagOf(DataConnBox));
        else if (source == ServerTypeBox)
            SiteConnForm.SetServerType(s, TagOf(ServerTypeBox));
        else if (source == TransferGlobalBox || source == TransferBox)
            SiteConnForm.SetTransferType(s, TransferGlobalBox.IsChecked == true ? null : TagOf(TransferBox));
        else if (source == ListLocalBox)
            SiteConnForm.SetListingsServerLocal(s, ListLocalBox.IsChecked == true);
        else if (source == AutoTzBox)
            SiteConnForm.SetAutoTimeZone(s, AutoTzBox.IsChecked == true);
        else if (source == ListGlobalBox)
        {
            // Unticking the list group's global box copies the three checkboxes into the site.
            // LoadConnOptions had filled them with the effective values.
            if (ListGlobalBox.IsChecked == true) SiteConnForm.SetListGlobal(s);
            else SiteConnForm.SetList(s, NlstBox.IsChecked == true, ForceListBox.IsChecked == true, HiddenBox.IsChecked == true);
        }
        else if (source == NlstBox) SiteConnForm.SetUseNlst(s, NlstBox.IsChecked == true);
        else if (source == ForceListBox) SiteConnForm.SetForceList(s, ForceListBox.IsChecked == true);
        else if (source == HiddenBox) SiteConnForm.SetShowHidden(s, HiddenBox.IsChecked == true);
        else if (source == RetryGlobalBox || source == RetryAttemptsBox || source == RetryDelayBox)
            WriteRetry(source);
        else if (source == AddrGlobalBox || source == AddrBox)
            SiteConnForm.SetAddressFamily(s, AddrGlobalBox.IsChecked == true ? null : TagOf(AddrBox));
        else if (source == ParentGlobalBox || source == ParentBox)
            SiteConnForm.SetParentMode(s, ParentGlobalBox.IsChecked == true ? null : TagOf(ParentBox));
    }

    /// <summary>Yeniden deneme ayarlarını yazar; genelden siteye geçerken boş ya da geçersiz
    /// kutular o anki etkin değerle tamamlanır.</summary>
    private void WriteRetry(object source)
    {
        var s = _current;
        if (s == null) return;
        // Effective values are the fallback when leaving global with empty or invalid boxes.
        var effective = SiteOptions.Effective(s, App.Settings);
        if (source == RetryGlobalBox)
        {
            // When leaving global, an empty or out-of-range box is filled from the current
            // effective value. ParseBounded caps attempts at 20 and delay at 300 seconds.
            if (RetryGlobalBox.IsChecked == true) SiteConnForm.SetRetryGlobal(s);
            else SiteConnForm.SetRetry(s, SiteConnForm.ParseBounded(RetryAttemptsBox.Text, 20) ?? effective.RetryAttempts,
                SiteConnForm.ParseBounded(RetryDelayBox.Text, 300) ?? effective.RetryDelaySec);
        }
        else if (RetryGlobalBox.IsChecked != true)
        {
            // While the user types, only a value that parses is written; invalid text leaves the
            // stored value unchanged.
            if (source == RetryAttemptsBox && SiteConnForm.ParseBounded(RetryAttemptsBox.Text, 20) is { } a) SiteConnForm.SetRetryAttempts(s, a);
            if (source == RetryDelayBox && SiteConnForm.ParseBounded(RetryDelayBox.Text, 300) is { } d) SiteConnForm.SetRetryDelay(s, d);
        }
    }

    private void Conn_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // s is the control that raised the event, and WriteConn uses it to pick the group.
        WriteConn(s!);
        // The reload refreshes the global captions and the enable state after the write.
        LoadConnOptions();
    }

    private void Conn_Selected(object s, SelectionChangedEventArgs e)
    {
        // Yalnız kutunun kendi seçim değişikliği; iç öğelerden kabaran olaylar yok sayılır.
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        // Same write-then-reload as Conn_Changed, for combo selections.
        WriteConn(s!);
        LoadConnOptions();
    }

    private void Conn_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // Text changes only write. Reloading here would replace the text being typed with the
        // stored value.
        WriteRetry(s!);
    }
}
