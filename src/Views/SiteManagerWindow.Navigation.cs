/*
 * Loads and writes the navigation tab: listing cache mode, the remote recycle folder and the shell
 * upload menu. LoadNav fills the controls inside Quiet from effective values and captions the
 * global choices with global summaries. ApplyNavUi locks fields and shows at most one warning,
 * based on the boxes' current text. Recycle settings are written as one group through SiteNavForm,
 * or dropped back to global when their box is ticked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
namespace ObnoTra.Views;

/// <summary>Navigasyon sekmesi: liste önbelleği, çöp klasörü, kabuk menüsü.</summary>
public partial class SiteManagerWindow
{
    // ---- Navigasyon ------------------------------------------------------

    /// <summary>Gezinme alanlarını sitenin etkin değerleriyle doldurur; "Genel ayarı kullan"
    /// etiketlerinde genel değerlerin özeti görünür.</summary>
    private void LoadNav()
    {
        var s = _current; if (s == null) return;
        // Effective with a null site gives the app-wide values used in the captions.
        var global = SiteOptions.Effective(null, App.Settings);
        var o = SiteOptions.Effective(s, App.Settings);
        Quiet(() =>
        {
            ((ComboBoxItem)NavCacheBox.Items[0]).Content = GlobalLabel(SiteNavForm.NavCacheLabel(global.NavCache));
            SelectTag(NavCacheBox, SiteNavForm.NavCacheTag(s));
            RecycleGlobalBox.IsChecked = SiteNavForm.IsRecycleGlobal(s);
            RecycleGlobalBox.Content = GlobalLabel(SiteNavForm.RecycleSummary(global));
            RecycleBox.IsChecked = o.RecycleEnabled;
            RecycleOverwriteBox.IsChecked = o.RecycleOnOverwrite;
            // The folder box prefers the site's own stored text over the effective value.
            RecycleDirBox.Text = s.Options?.RecycleDir ?? o.RecycleDir;
            // A retention of 0 or less shows as an empty box, which means keep forever.
            RecycleDaysBox.Text = o.RecycleRetentionDays > 0 ? o.RecycleRetentionDays.ToString() : "";
            ShellMenuBox.IsChecked = o.ShellUploadMenu;
        });
        ApplyNavUi();
    }

    private void ApplyNavUi()
    {
        var global = RecycleGlobalBox.IsChecked == true;
        var on = RecycleBox.IsChecked == true;
        RecycleBox.IsEnabled = !global;
        RecycleBox.Opacity = global ? 0.45 : 1;
        // Overwrite, folder and retention matter only when the site has its own setting and
        // recycling is on.
        foreach (var c in new UIElement[] { RecycleOverwriteBox, RecycleDirBox, RecycleDaysBox })
        { c.IsEnabled = !global && on; c.Opacity = !global && on ? 1 : 0.45; }

        string? warning = null;
        // Only the first failing check is shown: an invalid folder first, then invalid days, then
        // a folder name that starts with neither '.' nor '/'.
        if (!global && OptionValues.RecycleDir(RecycleDirBox.Text) == null)
            warning = L10n.T("Çöp klasörü tek bir ad ya da '/' ile başlayan mutlak yol olmalı ('..', '\\' ve kök '/' olamaz). Geçersiz değer kaydedilmez.");
        else if (!global && SiteNavForm.ParseDays(RecycleDaysBox.Text) is null)
            warning = L10n.T("Saklama süresi 0–36500 gün olmalı (boş = süresiz). Geçersiz değer kaydedilmez.");
        else if (!global && on && !(RecycleDirBox.Text ?? "").Trim().StartsWith('.') && !(RecycleDirBox.Text ?? "").Trim().StartsWith('/'))
            warning = L10n.T("Çöp klasörü adı noktayla başlamıyor: web kökündeyse silinen dosyalar web'den okunabilir (nginx .htaccess okumaz).");
        RecycleWarn.Text = warning ?? "";
        RecycleWarn.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void WriteNav()
    {
        var s = _current; if (s == null || _loadingForm) return;
        // A ticked global box drops the site's recycle settings and ignores the fields.
        if (RecycleGlobalBox.IsChecked == true) { SiteNavForm.SetRecycleGlobal(s); return; }
        SiteNavForm.SetRecycle(s, RecycleBox.IsChecked == true, RecycleOverwriteBox.IsChecked == true,
            RecycleDirBox.Text, RecycleDaysBox.Text);
    }

    private void Nav_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        WriteNav();
        LoadNav();   // "Genel ayarı kullan" etiketindeki geçerli-değer özetini güncellesin diye
    }

    private void Nav_Selected(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        // Cache mode is written on its own, without reloading the tab.
        SiteNavForm.SetNavCache(_current, TagOf(NavCacheBox));
    }

    private void ShellMenu_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        SiteNavForm.SetShellMenu(_current, ShellMenuBox.IsChecked == true);
    }

    private void Nav_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // Text edits write and re-check the warning but do not reload, so the box being typed in
        // keeps its text.
        WriteNav();
        ApplyNavUi();
    }
}
