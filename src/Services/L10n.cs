using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
#if WINDOWS
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
#endif

namespace ObnoTra.Services;

/// <summary>
/// Arayüz çevirisi: arayüz Türkçe (kaynak dil) metniyle yazılır; seçili dile göre .Lang.{dil}.json gömülü kaynağından,
/// sonra veri klasöründeki lang/{dil}.json dosyasından yüklenen sözlükle çevrilir. Eşleşmeyen TR metin olduğu gibi kalır.
/// Uygulama başında Load(dil), sonra Apply(pencere) ile mantıksal ağaçtaki kontrollerin metinleri çevrilir.
/// </summary>
public static class L10n
{
    public static string Language { get; private set; } = "tr";
    public const string Default = "tr";
    private static Dictionary<string, string> _map = new();
    /// <summary>Anahtarlarından alt çizgiler (erişim tuşu işaretleri) çıkarılmış ikinci harita.
    /// Tam anahtar eşleşmesinden sonra denenir.</summary>
    private static Dictionary<string, string> _plain = new(StringComparer.Ordinal);
    public static bool IsDefault => Language == Default;

    public static readonly (string Code, string Name)[] Available = {
        ("tr","Türkçe"),("en","English"),("zh","中文（简体）"),("hi","हिन्दी"),("es","Español"),("fr","Français"),
        ("ar","العربية"),("bn","বাংলা"),("pt","Português"),("ru","Русский"),("ur","اردو"),("id","Bahasa Indonesia"),
        ("de","Deutsch"),("ja","日本語"),("mr","मराठी"),("te","తెలుగు"),("ta","தமிழ்"),("vi","Tiếng Việt"),("tl","Filipino"),
        ("ko","한국어"),("fa","فارسی"),("it","Italiano"),("pa","ਪੰਜਾਬੀ"),("sw","Kiswahili"),("th","ไทย"),("pl","Polski"),
        ("az","Azərbaycan"),("nl","Nederlands"),("uk","Українська"),("el","Ελληνικά"),("ro","Română"),("cs","Čeština"),
        ("hu","Magyar"),("sv","Svenska"),("ms","Bahasa Melayu"),("he","עברית"),
    };

    /// <summary>Etkin dil sağdan sola yazılan bir dil mi.</summary>
    public static bool IsRightToLeft => Language is "ar" or "ur" or "fa" or "he";

    public static void Load(string lang)
    {
        // The language code is trimmed and lower-cased, so " EN " becomes "en". A blank value
        // means Turkish.
        Language = string.IsNullOrWhiteSpace(lang) ? Default : lang.Trim().ToLowerInvariant();
        _map = new Dictionary<string, string>(StringComparer.Ordinal);
        _plain = new Dictionary<string, string>(StringComparer.Ordinal);
        // Turkish is the source text, so no dictionary is loaded and T returns its input.
        if (IsDefault) return;
        try
        {
            var asm = typeof(L10n).Assembly;
            var resName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".Lang.{Language}.json", StringComparison.OrdinalIgnoreCase));
            if (resName != null) { using var st = asm.GetManifestResourceStream(resName); Merge(JsonSerializer.Deserialize<Dictionary<string, string>>(st!)); }
        }
        catch { }
        // The data-folder file is merged after the embedded resource, so its entries override the
        // same keys. Each source that fails is silently skipped.
        try
        {
            var p = Path.Combine(AppPaths.DataDir, "lang", Language + ".json");
            if (File.Exists(p)) Merge(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(p)));
        }
        catch { }
    }

    private static void Merge(Dictionary<string, string>? d)
    {
        if (d == null) return;
        foreach (var kv in d) if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
            {
                _map[kv.Key] = kv.Value;
                // Underscores are removed, so "_Dosya" is also found as "Dosya". If two keys
                // differ only in underscores, the later one wins.
                _plain[kv.Key.Replace("_", "")] = kv.Value;
            }
    }

    public static string T(string tr)
    {
        // Null gives an empty string, never null.
        if (tr == null) return "";
        if (IsDefault || tr.Length == 0) return tr;
        if (_map.TryGetValue(tr, out var v)) return v;
        // Alt çizgisi çıkarılmış anahtarla ikinci deneme.
        if (tr.Contains('_') && _plain.TryGetValue(tr.Replace("_", ""), out var pv))
            return pv;
        // Tam eşleşme yoksa sondaki noktalamayı çıkarıp tekrar dene;
        // denk düşerse aynı noktalamayı çeviriye geri ekle.
        var trimmed = tr.TrimEnd(':', '…', '.', ' ');
        // Example: "Sunucu:" is missing, but "Sunucu" maps to "Server", so the result is
        // "Server:". This fallback consults only the exact-key map.
        if (trimmed.Length != tr.Length && trimmed.Length > 0 && _map.TryGetValue(trimmed, out var v2))
            return v2 + tr.Substring(trimmed.Length);
        return tr;
    }

    /// <summary>
    /// Has does not try the trailing-punctuation fallback, so it can be false where T still
    /// translates.
    /// </summary>
    public static bool Has(string tr) => !string.IsNullOrEmpty(tr) && (IsDefault || _map.ContainsKey(tr)
        || (tr.Contains('_') && _plain.ContainsKey(tr.Replace("_", ""))));

    public static int Count => _map.Count;

#if WINDOWS
    /// <summary>Bir pencere ya da UserControl ağacını gezip metinleri çevirir. Eşleşmeyen metin değişmeden kalır.</summary>
    public static void Apply(DependencyObject root)
    {
        if (IsDefault) return;
        // Any exception stops the walk and leaves the remaining controls untranslated.
        try
        {
            // Only a root still set to LeftToRight is flipped. Children inherit the direction.
            if (IsRightToLeft && root is FrameworkElement rootElement && rootElement.FlowDirection == FlowDirection.LeftToRight)
                rootElement.FlowDirection = FlowDirection.RightToLeft;
            Walk(root);
        }
        catch { }
    }

    private static void Walk(DependencyObject d)
    {
        if (d is Window w)
        {
            // Bağlamalı başlığa dokunma.
            if (!BindingOperations.IsDataBound(w, Window.TitleProperty)) w.Title = T(w.Title);
        }
        if (d is TextBlock tb && !BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
        {
            // A TextBlock with at most one inline gets its whole Text replaced. With several
            // inlines, each unbound Run is translated separately so its formatting is kept.
            if (tb.Inlines.Count <= 1) tb.Text = T(tb.Text);
            else foreach (var il in tb.Inlines)
                    if (il is Run r && !BindingOperations.IsDataBound(r, Run.TextProperty)) r.Text = T(r.Text);
        }
        // Doğrudan Run elemanları da XAML'de Text literal olarak bulunabilir
        if (d is Run run && !BindingOperations.IsDataBound(run, Run.TextProperty)) run.Text = T(run.Text);
        // Erişim tuşlu metinler
        if (d is AccessText acc && !BindingOperations.IsDataBound(acc, AccessText.TextProperty))
            acc.Text = T(acc.Text);
        // Only string headers and content are translated. Bound properties are skipped, because
        // setting a local value would replace the binding.
        if (d is HeaderedItemsControl hic && hic.Header is string hs && !BindingOperations.IsDataBound(hic, HeaderedItemsControl.HeaderProperty)) hic.Header = T(hs);
        if (d is HeaderedContentControl hcc && hcc.Header is string hs2 && !BindingOperations.IsDataBound(hcc, HeaderedContentControl.HeaderProperty)) hcc.Header = T(hs2);
        if (d is ContentControl cc && cc.Content is string cs && !BindingOperations.IsDataBound(cc, ContentControl.ContentProperty)) cc.Content = T(cs);
        if (d is FrameworkElement fe)
        {
            if (fe.ToolTip is string tt) fe.ToolTip = T(tt);
            // Ekran okuyucuların duyduğu AutomationProperties.Name değeri de çevrilir.
            var acName = AutomationProperties.GetName(fe);
            if (!string.IsNullOrEmpty(acName)) AutomationProperties.SetName(fe, T(acName));
            // A context menu is not a logical child of its owner, so it is walked explicitly.
            if (fe.ContextMenu != null) Walk(fe.ContextMenu);
        }
        // Column headers are not reached by the logical-tree walk, so they are translated through
        // the column collections.
        if (d is ListView lv && lv.View is GridView gv) foreach (var col in gv.Columns)
                if (col.Header is string ch) col.Header = T(ch);
        if (d is DataGrid dg) foreach (var col in dg.Columns) if (col.Header is string ch) col.Header = T(ch);
        // Items are walked only when they were declared directly, not bound through ItemsSource.
        // Bound items are data and are left alone.
        if (d is ItemsControl ic && ic.ItemsSource == null) foreach (var item in ic.Items) if (item is DependencyObject iObj) Walk(iObj);
        foreach (var c in LogicalTreeHelper.GetChildren(d))
            if (c is DependencyObject child && !(d is ItemsControl ic2 && ic2.ItemsSource == null && ic2.Items.Contains(c))) Walk(child);
    }
#endif
}
