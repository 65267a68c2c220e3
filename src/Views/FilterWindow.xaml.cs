/*
 * A WPF dialog that edits a SiteFilter, either the global filter or a per-site one, and checks the
 * draft live on every edit. The constructor fills the controls from the filter while _loading is
 * set, then subscribes the mask editors and calls Refresh. Change handlers lead to Refresh, which
 * rebuilds a draft through TryCollect, gathers field, editor and FilterForm errors, sets
 * CurrentErrors, CurrentWarnings, the status strip and the Save button, and hands the effective
 * filter to RefreshTry for a trial decision on a sample name. TrySave reruns Refresh, then either
 * clears Result for the use-global choice or commits the editors' pending lines and stores the
 * collected filter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Dosya süzgeci penceresi — hem genel süzgeç, hem site süzgeci.
/// <para>
/// Sekmeler:
/// <list type="bullet">
/// <item><description><b>Özellikler</b>: enabled / uygula (klasör·dosya) / büyük-küçük harf / sunucu tarafı /
///   minimum·maksimum boyut / tarih aralığı / son N gün.</description></item>
/// <item><description><b>Dahil</b>: yalnız bu maskelerden birine uyanlar aktarılır (boşsa hepsi).</description></item>
/// <item><description><b>Değil (hariç)</b>: her zaman dahil'in önüne geçer.</description></item>
/// </list>
/// Taslak <em>kaydetmeden</em> de sınanır (<c>Dene</c>, canlı — ATLANIR/AKTARILIR).
/// </para>
/// <para>
/// Site modunda iki kip vardır: <i>özel ayar</i> ve <i>genel kullanılır</i> (genel süzgeç geçerli olur; sekmeler kilitli).
/// </para>
/// </summary>
public partial class FilterWindow : Window
{
    /// <summary>Kaydedilen süzgeç; genel kullanılır kipinde <c>null</c>.</summary>
    public SiteFilter? Result { get; private set; }

    /// <summary>Genel kullanılır kipi mi seçildi?</summary>
    public bool UseGlobal => _siteMode && UseGlobalRadio.IsChecked == true;

    /// <summary>
    /// Site HARİÇ listesi boşken genel süzgeçteki dışlamaların uygulanmayacağını gösterip onay ister.
    /// Varsayılan gerçek pencere uyarısı; testler buraya onaycı verip diyalog bekletmeden mantığı sınar.
    /// </summary>
    internal Func<bool> ConfirmEmptyExclude { get; set; }

    /// <summary>Bir alanı çözen, başarısızlıkta hata iletisini veren yürütücü.</summary>
    private delegate bool Parser(string text, out string error);
    /// <summary>
    /// True only for the per-site constructor; it shows the scope choice, the files box and the
    /// size/date and remote cards, and makes TryCollect parse the numeric fields.
    /// </summary>
    private readonly bool _siteMode;
    private readonly Protocol _protocol;
    /// <summary>
    /// Starts true so that handlers fired while InitializeComponent and Load set control values
    /// return early instead of reading half-filled controls; cleared right after Load.
    /// </summary>
    private bool _loading = true;

    /// <summary>Genel süzgeç penceresi.</summary>
    public FilterWindow(SiteFilter global)
        : this(global, siteMode: false, Protocol.Ftp, useGlobal: true) { }

    /// <summary>Site süzgeci penceresi: özelliklere ek <i>Dahil</i>/<i>Hariç</i> sekmeleri ve kanal uygunluğu.</summary>
    public FilterWindow(SiteFilter filter, bool useGlobal, Protocol protocol)
        : this(filter, siteMode: true, protocol, useGlobal) { }

    /// <summary>
    /// Çözülmemiş hata satırları (o anki ekrandan okunmuş); <c>useGlobal</c> modunda <b>boş</b>.
    /// </summary>
    public IReadOnlyList<string> CurrentErrors { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Çözülmüş uyarılar. <b>Yalnız özel mod</b> (<c>!UseGlobal</c>) için; useGlobal modunda boş —
    /// <b>engelleyici değil</b>, Kaydet engeli yalnız hatalardan gelir. Hata kırmızı, uyarı sarı gösterilir.
    /// </summary>
    public IReadOnlyList<string> CurrentWarnings { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Shared by both public constructors; the global one passes siteMode false, so UseGlobal stays
    /// false there even though useGlobal is true, because UseGlobal also requires _siteMode.
    /// </summary>
    private FilterWindow(SiteFilter filter, bool siteMode, Protocol protocol, bool useGlobal)
    {
        InitializeComponent();
        L10n.Apply(this);
        _siteMode = siteMode;
        _protocol = protocol;
        // Tests may replace this after construction; the default asks with a real Yes/No message
        // box.
        ConfirmEmptyExclude = DefaultConfirmEmptyExclude;

        Title = L10n.T(siteMode ? "Site süzgeci" : "Genel süzgeç");
        ScopePanel.Visibility = siteMode ? Visibility.Visible : Visibility.Collapsed;
        // In the global window the files box and both cards are hidden together; TryCollect then
        // forces ApplyToFiles to true and skips the hidden fields.
        SizeDateCard.Visibility = FilesBox.Visibility
            = RemoteCard.Visibility = siteMode ? Visibility.Visible : Visibility.Collapsed;  // yalnız site süzgeci

        IncludeEditor.Hint = L10n.T("DAHİL: yalnız bu maskelerden en az biriyle eşleşen dosyalar aktarılır (liste boşsa hepsi). Her satır bir maske. Klasörler DAHİL'den muaftır (alt klasörlere inilebilsin). Örnekler: *.php · re:^index\\. · *.log>10M (10 MB üstü .log) · *<7D (7 günden eski) · >=2026-01-01 (bu tarihten yeni). Boyut: B K M G T; süre: S N H D W Y (M yok).")
                         + " " + L10n.T("Joker maskeler aynı görünen Unicode ad biçimlerini (NFC/NFD) eşdeğer sayar. re: ifadeleri ise dosya adının özgün karakter dizisine uygulanır; aynı görünen adlar eşleşmeyebilir. Hassas dosyaları dışlarken mümkünse joker kullanın; regex gerekiyorsa iki biçimi de açıkça kapsayın (ör. re:^M(?:\\u00fc|u\\u0308)ller$) ve gerçek dosya adıyla Dene bölümünde kontrol edin.");
        ExcludeEditor.Hint = L10n.T("DEĞİL (HARİÇ): bu maskelerden biriyle eşleşen dosya/klasör aktarılmaz. HARİÇ her zaman DAHİL'e üstün gelir. Her satır bir maske; aynı sözdizimi. Örnekler: .git · node_modules · *.tmp · re:^\\.env · *.bak>1M.")
                         + " " + L10n.T("Joker maskeler aynı görünen Unicode ad biçimlerini (NFC/NFD) eşdeğer sayar. re: ifadeleri ise dosya adının özgün karakter dizisine uygulanır; aynı görünen adlar eşleşmeyebilir. Hassas dosyaları dışlarken mümkünse joker kullanın; regex gerekiyorsa iki biçimi de açıkça kapsayın (ör. re:^M(?:\\u00fc|u\\u0308)ller$) ve gerçek dosya adıyla Dene bölümünde kontrol edin.");

        _loading = true;
        if (siteMode)
        {
            (useGlobal ? UseGlobalRadio : UseSiteRadio).IsChecked = true;
            GlobalSummary.Text = GlobalSummaryText();
            // When remote listing does not apply to this protocol, the box and text stay disabled,
            // so Refresh passes remoteApplies false and never reports remote flag errors.
            if (!FilterForm.RemoteApplies(protocol))
            {
                RemoteBox.IsEnabled = RemoteText.IsEnabled = false;
                RemoteNote.Text = L10n.T("Bu site FTP/FTPS değil: sunucu tarafı süzgeç uygulanmaz.") + " " + RemoteNote.Text;
            }
        }
        Load(filter);
        _loading = false;

        // Subscribed only after Load, so SetText in Load cannot trigger a Refresh; the final
        // Refresh fills the status strip, Save state and trial output once.
        IncludeEditor.Changed += (_, _) => Refresh();
        ExcludeEditor.Changed += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>Genel kullanılır kipinin altında genel süzgecin <i>geçerli</i> özeti (ekranda gösterilen özellikler değil).</summary>
    private static string GlobalSummaryText()
    {
        // Reads the saved App.Settings, so the summary describes the global filter in force, not
        // anything typed in this window.
        Settings s = App.Settings;
        int inc = FilterForm.SplitMasks(s.IncludeMasks).Count, exc = FilterForm.SplitMasks(s.ExcludeMasks).Count;
        string scope = " " + L10n.T("Genel süzgeç yalnız aktarımlara uygulanır; uzak panel listesini süzmez (bunu yalnız siteye özel süzgeç yapar).");
        // With UseExcludeFilters off no mask counts are shown; the scope sentence is appended in
        // both cases.
        return (s.UseExcludeFilters
            ? string.Format(L10n.T("Şu an genel süzgeç: {0} dahil, {1} hariç maske."), inc, exc)
            : L10n.T("Şu an genel süzgeç kapalı.")) + scope;
    }

    private void Load(SiteFilter f)
    {
        EnabledBox.IsChecked = f.Enabled;
        FoldersBox.IsChecked = f.ApplyToFolders;
        FilesBox.IsChecked = f.ApplyToFiles;
        CaseBox.IsChecked = f.CaseSensitive;
        // Both editors get the same case setting as the box; Field_Changed keeps the three in step
        // afterwards.
        IncludeEditor.CaseSensitive = ExcludeEditor.CaseSensitive = f.CaseSensitive;
        IncludeEditor.SetText(f.Include);
        ExcludeEditor.SetText(f.Exclude);
        // The remote box is checked exactly when flags are non-empty; null flags become empty
        // text.
        RemoteBox.IsChecked = !string.IsNullOrEmpty(f.RemoteListFlags);
        RemoteText.Text = f.RemoteListFlags ?? "";
        MinSizeBox.Text = FilterForm.FormatSize(f.MinSize);
        MaxSizeBox.Text = FilterForm.FormatSize(f.MaxSize);
        AfterBox.Text = FilterForm.FormatDate(f.ModifiedAfter);
        BeforeBox.Text = FilterForm.FormatDate(f.ModifiedBefore);
        DaysBox.Text = f.NewerThanDays?.ToString() ?? "";
    }

    /// <summary>Sayısal kutuları çözer; <b>parse başarısız olsa da çözdüğü değeri her zaman</b> <see cref="SiteFilter"/>'a yazar.</summary>
    internal bool TryCollect(out SiteFilter f)
    {
        // Mask texts are taken from the editors as they are; their validity is judged separately
        // through ErrorCount and PendingError in Refresh.
        var built = new SiteFilter
        {
            Enabled = EnabledBox.IsChecked == true,
            ApplyToFolders = FoldersBox.IsChecked == true,
            ApplyToFiles = !_siteMode || FilesBox.IsChecked == true,
            CaseSensitive = CaseBox.IsChecked == true,
            Include = IncludeEditor.Text,
            Exclude = ExcludeEditor.Text,
        };
        bool ok = true;
        if (_siteMode)
        {
            // An unchecked box leaves RemoteListFlags unset, and a checked box with empty text
            // gives null.
            if (RemoteBox.IsChecked == true)
                built.RemoteListFlags = string.IsNullOrEmpty(RemoteText.Text) ? null : RemoteText.Text;
            // The &= operator does not short-circuit, so every parser runs and every error block
            // is updated even after an earlier field fails; each lambda writes its parsed value
            // into built before returning.
            ok &= Field(MinSizeBox.Text, MinSizeErr, (string t, out string e) => { bool r = FilterForm.TryParseSize(t, out long? v, out e); built.MinSize = v; return r; });
            ok &= Field(MaxSizeBox.Text, MaxSizeErr, (string t, out string e) => { bool r = FilterForm.TryParseSize(t, out long? v, out e); built.MaxSize = v; return r; });
            ok &= Field(AfterBox.Text, AfterErr, (string t, out string e) => { bool r = FilterForm.TryParseDate(t, out DateTime? v, out e); built.ModifiedAfter = v; return r; });
            ok &= Field(BeforeBox.Text, BeforeErr, (string t, out string e) => { bool r = FilterForm.TryParseDate(t, out DateTime? v, out e); built.ModifiedBefore = v; return r; });
            ok &= Field(DaysBox.Text, DaysErr, (string t, out string e) => { bool r = FilterForm.TryParseDays(t, out int? v, out e); built.NewerThanDays = v; return r; });
        }
        // In the global window ok stays true and the size, date, days and remote properties are
        // not set.
        f = built;
        return ok;
    }

    /// <summary>
    /// Shows the parser's message under the field on failure, or clears it on success; a null
    /// message becomes empty text.
    /// </summary>
    private static bool Field(string text, TextBlock err, Parser parse)
    {
        bool ok = parse(text, out string e);
        err.Text = ok ? "" : e ?? "";
        return ok;
    }

    /// <summary>
    /// Düzenleme anında (<b>kaydetmeden</b>) canlı doğrulama: hatalar durum şeridinde görünür ve Kaydet'i kapatır;
    /// genel kullanılır kipinde hata sayılmaz.
    /// </summary>
    private void Refresh()
    {
        // Events raised during InitializeComponent or Load reach this method before the controls
        // are ready, so it returns then.
        if (_loading || !IsInitialized)
            return;
        var errors = new List<string>();
        bool parsed = TryCollect(out SiteFilter f);
        // The field error blocks were just rewritten by TryCollect, so on failure they hold
        // exactly the current messages.
        if (!parsed)
            foreach (TextBlock t in new[] { MinSizeErr, MaxSizeErr, AfterErr, BeforeErr, DaysErr })
                if (!string.IsNullOrEmpty(t.Text)) errors.Add(t.Text);
        if (IncludeEditor.ErrorCount > 0) errors.Add(string.Format(L10n.T("DAHİL listesinde {0} geçersiz satır var (kırmızı)."), IncludeEditor.ErrorCount));
        if (ExcludeEditor.ErrorCount > 0) errors.Add(string.Format(L10n.T("HARİÇ listesinde {0} geçersiz satır var (kırmızı)."), ExcludeEditor.ErrorCount));
        string? incOff = IncludeEditor.PendingError, excOff = ExcludeEditor.PendingError;
        if (incOff != null) errors.Add(L10n.T("DAHİL taslağı geçersiz: ") + incOff);
        if (excOff != null) errors.Add(L10n.T("HARİÇ taslağı geçersiz: ") + excOff);
        // The whole-filter check in FilterForm.Errors runs only when every field parsed and both
        // editors are free of line and draft errors.
        if (parsed && IncludeEditor.ErrorCount == 0 && ExcludeEditor.ErrorCount == 0
            && IncludeEditor.PendingError == null && ExcludeEditor.PendingError == null)
        {
            errors.AddRange(FilterForm.Errors(f, remoteApplies: _siteMode && RemoteBox.IsEnabled));
        }
        else if (parsed && _siteMode && RemoteBox.IsEnabled && !string.IsNullOrEmpty(f.RemoteListFlags)
                 && !ObnoTra.Services.Remote.RemoteListFlags.TryMap(f.RemoteListFlags!, out _, out string? badFlag))
        {
            // Reached when the fields parsed but an editor has errors: the remote flags are still
            // checked alone with RemoteListFlags.TryMap, and its message, or an empty entry, is
            // added.
            errors.Add(badFlag ?? "");
        }
        if (_siteMode)
        {
            if (RemoteBox.IsChecked == true)
            {
                // The info line turns green or red per CheckRemote on the raw text box content,
                // independent of the error list.
                bool rOk = FilterForm.CheckRemote(RemoteText.Text, out string info);
                RemoteInfo.Text = info;
                RemoteInfo.SetResourceReference(TextBlock.ForegroundProperty, rOk ? "SuccessBrush" : "DangerBrush");
            }
            else RemoteInfo.Text = "";
            // Editable only when remote listing applies to the protocol and the box is checked.
            RemoteText.IsEnabled = RemoteBox.IsEnabled && RemoteBox.IsChecked == true;
        }
        // In use-global mode errors are dropped, so Save stays enabled even if the locked tabs
        // still hold an invalid draft.
        List<string> effectiveErrors = UseGlobal ? new() : errors;
        CurrentErrors = effectiveErrors;
        // Warnings need a parsed draft and never block Save.
        CurrentWarnings = (parsed && !UseGlobal) ? FilterForm.Warnings(f, App.Settings, _siteMode) : new List<string>();
        SaveBtn.IsEnabled = effectiveErrors.Count == 0;
        StatusText.Text = effectiveErrors.Count > 0 ? string.Join("  ", effectiveErrors)
                        : CurrentWarnings.Count > 0 ? string.Join("  ", CurrentWarnings) : "";
        // The danger brush is used whenever there is an error; otherwise the warning brush is set,
        // even when the status text is empty.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, effectiveErrors.Count > 0 ? "DangerBrush" : "WarningBrush");
        // Locks the properties tab content and both editors in use-global mode; in the global
        // window UseGlobal is false, so they stay enabled.
        if (TabProps.Content is UIElement tabsContent) tabsContent.IsEnabled = !UseGlobal;
        IncludeEditor.IsEnabled = !UseGlobal;
        ExcludeEditor.IsEnabled = !UseGlobal;
        // The trial uses the filter that would apply: the global settings in use-global mode, the
        // draft only when it has no errors, otherwise null, which shows the "fix errors first"
        // message.
        RefreshTry(UseGlobal ? SiteFilter.FromGlobal(App.Settings)
                             : (parsed && errors.Count == 0 ? f : null));
    }

    /// <summary>
    /// Taslağı <b>kaydetmeden</b> deneme adıyla sınar: motorun ATLANIR/AKTARILIR kararı ve nedeni.
    /// </summary>
    private void RefreshTry(SiteFilter? f)
    {
        if (!IsInitialized)
            return;
        if (f == null) { TryOut.Text = L10n.T("Önce hataları düzeltin."); TryOut.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush"); return; }
        if (string.IsNullOrWhiteSpace(TryName.Text)) { TryOut.Text = L10n.T("Denemek için bir ad yazın."); TryOut.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush"); return; }
        // -1 is what FilterForm.Try receives when the trial size box parses to no value.
        long size = -1;
        DateTime? date = null;
        // The trial size and date go through the same parsers as the filter fields, so the same
        // units and formats are accepted.
        if (!FilterForm.TryParseSize(TrySize.Text, out long? s, out string e1)) { TryOut.Text = L10n.T("Deneme boyutu: ") + e1; TryOut.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush"); return; }
        if (!FilterForm.TryParseDate(TryDate.Text, out DateTime? d, out string e2)) { TryOut.Text = L10n.T("Deneme tarihi: ") + e2; TryOut.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush"); return; }
        if (s != null) size = s.Value;
        date = d;
        // The name is trimmed and the folder box decides whether it is judged as a folder.
        FilterForm.TryResult r = FilterForm.Try(f, TryName.Text.Trim(), TryFolder.IsChecked == true, size, date);
        TryOut.Text = (r.Skipped ? L10n.T("ATLANIR — ") : L10n.T("AKTARILIR — ")) + r.Reason;
        TryOut.SetResourceReference(TextBlock.ForegroundProperty, r.Skipped ? "WarningBrush" : "SuccessBrush");
    }

    // — Bağlantılar —
    private void Scope_Changed(object s, RoutedEventArgs e) => Refresh();
    /// <summary>
    /// Goes through a full Refresh rather than RefreshTry, so the trial always gets the current
    /// effective filter.
    /// </summary>
    private void Try_Changed(object s, RoutedEventArgs e) => Refresh();
    // Büyük/küçük harf onay kutusu değişince iki editöre eşit taşı.
    private void Field_Changed(object s, RoutedEventArgs e)
    {
        if (_loading)
            return;
        bool cs = CaseBox.IsChecked == true;
        // When the case setting changed, only the editors are updated and Refresh is not called
        // here; when it already matches, Refresh runs directly.
        if (IncludeEditor.CaseSensitive != cs) { IncludeEditor.CaseSensitive = cs; ExcludeEditor.CaseSensitive = cs; }
        else Refresh();
    }
    private void Field_Changed_Text(object s, TextChangedEventArgs e) => Refresh();
    private void Remote_Toggled(object s, RoutedEventArgs e)
    {
        if (_loading) return;
        // Checking the box with empty text fills in "-a" so the collected flags are not null;
        // unchecking keeps the text, but TryCollect ignores it.
        if (RemoteBox.IsChecked == true && string.IsNullOrEmpty(RemoteText.Text)) RemoteText.Text = "-a";
        Refresh();
    }

    /// <summary>
    /// Returns true only for Yes; any other answer cancels the save.
    /// </summary>
    private bool DefaultConfirmEmptyExclude()
        => GalnozoMessage.Show(this, L10n.T("HARİÇ listesi boş: genel süzgeçteki dışlamalar (örn. .git, node_modules) bu site için uygulanmayacak. Yine de kaydedilsin mi?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void Save_Click(object s, RoutedEventArgs e) => TrySave();

    internal bool TrySave()  // test kancası: durum çubuğu Refresh + hata engeli + sonuca atama + DialogResult
    {
        // Running Refresh first makes Save state and CurrentErrors match the controls even when
        // called without a UI event, as tests do.
        Refresh();
        if (!SaveBtn.IsEnabled) return false;
        // DialogResult is set only when the window is visible, because WPF throws when it is set
        // on a window not shown as a dialog.
        if (UseGlobal) { Result = null; if (IsVisible) DialogResult = true; return true; }  // genel kipi, pencere hiç açılmamış olsa da çalışır (test için).
        // Rebuilds the filter from the controls after the Refresh above.
        if (!TryCollect(out SiteFilter f)) return false;
        // Confirmation is asked only for an enabled site filter with an empty exclude list while
        // global exclude filtering is on with at least one global mask; declining returns false
        // and leaves Result unchanged.
        if (_siteMode && f.Enabled && FilterForm.SplitMasks(f.Exclude).Count == 0
                      && App.Settings.UseExcludeFilters && FilterForm.SplitMasks(App.Settings.ExcludeMasks).Count > 0
                      && !ConfirmEmptyExclude())
            return false;
        // Pending editor drafts are committed only after every check passed, so a cancelled save
        // leaves them pending.
        IncludeEditor.TryCommitPending(out _);
        ExcludeEditor.TryCommitPending(out _);
        Result = f;
        // As in the use-global branch, a hidden window still gets its Result and a true return.
        if (IsVisible) DialogResult = true;
        return true;
    }
}
