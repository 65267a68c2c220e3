/*
 * Loads and writes the transfer tab: default permissions, permission-error handling, name case,
 * rename rules, safe FTP upload and the transfer preset. Most fields form one group that either
 * follows the global setting or is written as a whole through SiteXferForm.Set; the preset is
 * stored separately, with null meaning automatic choice. ApplyXferUi builds the warning from the
 * boxes' current text and, for FTP, from the effective settings, so warnings update before the
 * values are saved.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Aktarım sekmesi: izinler, büyük/küçük harf, kurallar, yanlış tür koruması, ön ayar.</summary>
public partial class SiteManagerWindow
{
    // ---- Aktarım ---------------------------------------------------------

    /// <summary>Aktarım alanlarını sitenin etkin değerleriyle doldurur; "Genel ayarı kullan"
    /// etiketinde genel değerlerin özeti görünür.</summary>
    private void LoadXfer()
    {
        var s = _current; if (s == null) return;
        var global = SiteOptions.Effective(null, App.Settings);
        var o = SiteOptions.Effective(s, App.Settings);
        Quiet(() =>
        {
            // A site without its own transfer settings ticks the global box; the fields below
            // still show effective values.
            var off = SiteXferForm.IsGlobal(s);
            XferGlobalBox.IsChecked = off;
            XferGlobalBox.Content = GlobalLabel(SiteXferForm.Summary(global));
            FilePermBox.Text = SiteXferForm.PermText(o.DefaultFilePerm);
            DirPermBox.Text = SiteXferForm.PermText(o.DefaultDirPerm);
            IgnorePermBox.IsChecked = o.IgnorePermErrors;
            SelectTag(NameCaseBox, o.NameCase);
            SiteRenameBox.IsChecked = o.ApplyRenameRules;
            SafeFtpBox.IsChecked = o.SafeUploadFtp;
            // Called inside Quiet, so rebuilding the preset list does not fire Preset_Selected
            // back into the site.
            LoadPresetBox(s, o);
        });
        ApplyXferUi();
    }

    /// <summary>Ön ayar listesi: "(Otomatik)", "(Yok)" ve tanımlı ön ayarlar; kayıtlı ama artık
    /// bulunamayan ad ayrıca gösterilir. Altında etkin ön ayarın özeti yer alır.</summary>
    private void LoadPresetBox(Site s, EffectiveSiteOptions o)
    {
        PresetBox.Items.Clear();
        // The automatic row uses AutoPresetTag so it cannot match a preset that is itself named
        // "Auto". The "none" row has an empty tag, which is stored as an empty preset name.
        PresetBox.Items.Add(new ComboBoxItem { Tag = AutoPresetTag, Content = L10n.T("(Otomatik)") });
        PresetBox.Items.Add(new ComboBoxItem { Tag = "", Content = L10n.T("(Yok)") });
        foreach (var p in TransferPresets.All(App.Settings))
            PresetBox.Items.Add(new ComboBoxItem { Tag = p.Name, Content = p.Name, ToolTip = TransferPresets.Summary(p) });
        var chosen = s.Options?.TransferPreset;
        ComboBoxItem? pick = null;
        // A null saved preset picks the automatic row. Otherwise names match ignoring case, and
        // the automatic row is skipped so no name can match it.
        foreach (ComboBoxItem i in PresetBox.Items)
            if (chosen == null ? (string?)i.Tag == AutoPresetTag : (string?)i.Tag != AutoPresetTag && string.Equals(i.Tag as string, chosen, StringComparison.OrdinalIgnoreCase)) { pick = i; break; }
        // A saved name with no matching preset gets its own row marked as not found, so the saved
        // value stays selected instead of being lost.
        if (pick == null && chosen != null)
        { var ghost = new ComboBoxItem { Tag = chosen, Content = string.Format(L10n.T("{0} (bulunamadı)"), chosen) }; PresetBox.Items.Add(ghost); pick = ghost; }
        PresetBox.SelectedItem = pick;

        // The info line shows the resolved preset. If none resolved and the site is on automatic,
        // it explains that file-mask presets are picked per file when queued; otherwise it is
        // hidden.
        var resolved = o.Preset;
        var info = resolved != null
            ? string.Format(L10n.T("Etkin ön ayar: {0} — {1}"), resolved.Name, TransferPresets.Summary(resolved))
            : chosen != null ? null
              : TransferPresets.All(App.Settings).Any(p => p.AutoSelect && !string.IsNullOrWhiteSpace(p.FileMask)) ? L10n.T("Dosya maskeli otomatik ön ayarlar kuyruğa eklenirken dosya başına seçilir.")
              : null;
        PresetInfo.Text = info ?? "";
        PresetInfo.Visibility = info == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Preset_Selected(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        var tag = (PresetBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // A cleared selection has no tag and is ignored.
        if (tag == null) return;
        // The automatic row stores null. Any other tag, including the empty "none", is stored as
        // it is.
        SiteConnForm.Update(_current, o => o.TransferPreset = tag == AutoPresetTag ? null : tag);
        // The reload refreshes the info line for the newly resolved preset.
        LoadXfer();
    }

    private void ApplyXferUi()
    {
        var s = _current; if (s == null) return;
        var off = XferGlobalBox.IsChecked == true;
        // A ticked global box locks the whole group at 0.45 opacity.
        foreach (var w in new UIElement[] { FilePermBox, DirPermBox, IgnorePermBox, NameCaseBox, SiteRenameBox })
        { w.IsEnabled = !off; w.Opacity = off ? 0.45 : 1; }
        var ftp = SiteConnForm.IsFtp(s.Protocol);
        // Safe upload applies only to FTP, on top of the global lock.
        SafeFtpBox.IsEnabled = !off && ftp;
        SafeFtpBox.Opacity = !off && ftp ? 1 : 0.45;
        // Uyarı kutulardaki o anki metne göre (henüz kaydedilmemiş olsa da) hesaplanır.
        var warn = SiteXferForm.Warning(FilePermBox.Text, DirPermBox.Text);
        // An invalid permission replaces any other permission warning with the format rule.
        if (SiteXferForm.NormalizePerm(FilePermBox.Text) == null || SiteXferForm.NormalizePerm(DirPermBox.Text) == null)
            warn = L10n.T("İzin üç basamaklı sekizli olmalı (ör. 644, 755; setuid/yapışkan bit verilemez). Geçersiz değer kaydedilmez.");
        if (ftp)
        {
            var risk = SiteXferForm.SafeActiveWarning(SiteOptions.Effective(s, App.Settings));
            // For FTP, the safe-upload risk is appended on its own line.
            if (risk != null) warn = warn == null ? risk : warn + "\n" + risk;
        }
        XferPermWarn.Text = warn ?? "";
        XferPermWarn.Visibility = warn == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void WriteXfer()
    {
        var s = _current; if (s == null || _loadingForm) return;
        // A ticked global box drops the site's transfer settings and ignores the fields.
        if (XferGlobalBox.IsChecked == true) { SiteXferForm.SetGlobal(s); return; }
        SiteXferForm.Set(s, FilePermBox.Text, DirPermBox.Text, IgnorePermBox.IsChecked == true,
            TagOf(NameCaseBox), SiteRenameBox.IsChecked == true, SafeFtpBox.IsChecked == true);
    }

    private void Xfer_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        WriteXfer();
        LoadXfer();   // "Genel ayarı kullan" içindeki geçerli değer etiketini günceller
    }

    private void Xfer_Selected(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        WriteXfer();
        // Combo changes write and re-check warnings without a full reload.
        ApplyXferUi();
    }

    private void Xfer_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        WriteXfer();
        // Text edits write and re-check warnings without reloading, so the box being typed in
        // keeps its text.
        ApplyXferUi();
    }
}
