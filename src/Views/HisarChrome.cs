/*
 * Keeps the theme axis as an inherited attached string plus two inherited flags, all fed from
 * application resources through Track. IsStandard treats null and any value other than the two
 * named alternatives as standard, and the change callback uses it to toggle layout rounding on
 * windows. ShowIn makes an element visible only while its chrome exactly matches the given name,
 * refreshed both when ShowIn is set and when the chrome changes. Small text helpers and a one-way
 * upper-case converter delegate to L10n and SiteTreeBuilder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Tema ekseni: "Standard" Şık, "Arsiv" Arşiv, "Terminal" Gece Tonu.</summary>
public static class HisarChrome
{
    public const string Standard = "Standard";
    public const string Arsiv = "Arsiv";
    public const string Terminal = "Terminal";

    /// <summary>
    /// Inherits lets a value set near the root reach descendants, and the callback runs on each
    /// element whose value changes, including through inheritance.
    /// </summary>
    public static readonly DependencyProperty ChromeProperty = DependencyProperty.RegisterAttached(
        "Chrome", typeof(string), typeof(HisarChrome),
        new FrameworkPropertyMetadata(Standard, FrameworkPropertyMetadataOptions.Inherits, OnChromeChanged));

    public static string GetChrome(DependencyObject o) => (string)o.GetValue(ChromeProperty);
    public static void SetChrome(DependencyObject o, string v) => o.SetValue(ChromeProperty, v);

    /// <summary>Kökü tema kaynaklarına bağlar: çatı, seçim biçimi ve yüksek karşıtlık canlı izlenir.</summary>
    public static void Track(FrameworkElement root)
    {
        // Resource references keep these values live: when the resource changes, the properties
        // follow and inheritance carries them down.
        root.SetResourceReference(ChromeProperty, "ThemeChrome");
        root.SetResourceReference(SolidSelectionProperty, "SolidSelection");
        root.SetResourceReference(HighContrastProperty, "HighContrastMode");
    }

    /// <summary>Seçimin dolu çizilip çizilmeyeceği; kaynaktan izlenir, mirasla yayılır.</summary>
    public static readonly DependencyProperty SolidSelectionProperty = DependencyProperty.RegisterAttached(
        "SolidSelection", typeof(bool), typeof(HisarChrome), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Öğenin dolu seçimle seçili olduğu; mirasla yayılır.</summary>
    public static readonly DependencyProperty SolidSelectedProperty = DependencyProperty.RegisterAttached(
        "SolidSelected", typeof(bool), typeof(HisarChrome), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetSolidSelection(DependencyObject o) => (bool)o.GetValue(SolidSelectionProperty);
    public static void SetSolidSelection(DependencyObject o, bool v) => o.SetValue(SolidSelectionProperty, v);
    public static bool GetSolidSelected(DependencyObject o) => (bool)o.GetValue(SolidSelectedProperty);
    public static void SetSolidSelected(DependencyObject o, bool v) => o.SetValue(SolidSelectedProperty, v);

    /// <summary>Yüksek karşıtlık kipi; kaynaktan izlenir, mirasla yayılır.</summary>
    public static readonly DependencyProperty HighContrastProperty = DependencyProperty.RegisterAttached(
        "HighContrast", typeof(bool), typeof(HisarChrome), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetHighContrast(DependencyObject o) => (bool)o.GetValue(HighContrastProperty);
    public static void SetHighContrast(DependencyObject o, bool v) => o.SetValue(HighContrastProperty, v);

    /// <summary>
    /// Comparisons are ordinal, so lowercase "arsiv", an empty string or any unknown name counts as
    /// standard, the same as null.
    /// </summary>
    public static bool IsStandard(string chrome) =>
        chrome is null or Standard || (chrome != Arsiv && chrome != Terminal);

    /// <summary>Varsayılan dilde ya da çevirisi varsa metni döndürür, yoksa null.</summary>
    public static string? Lore(string tr)
        => L10n.IsDefault || L10n.Has(tr) ? L10n.T(tr) : null;

    /// <summary>Çerçeve başlıkları için büyük harf; null olduğu gibi döner.</summary>
    public static string? FrameCaps(string? s)
        => s != null ? SiteTreeBuilder.Upper(s) : null;

    static void OnChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Pencerede tam piksel hizası yalnız Standard dışındaki temalarda açılır.
        if (d is Window w)
            if (IsStandard(e.NewValue as string)) w.ClearValue(FrameworkElement.UseLayoutRoundingProperty);
            else w.UseLayoutRounding = true;
        // ShowIn verilmiş öğelerin görünürlüğü yenilenir.
        if (d is FrameworkElement fe && GetShowIn(fe) is { Length: > 0 })
            UpdateVisibility(fe);
    }

    public static readonly DependencyProperty ShowInProperty = DependencyProperty.RegisterAttached(
        "ShowIn", typeof(string), typeof(HisarChrome),
        new PropertyMetadata(null, OnShowInChanged));

    public static string? GetShowIn(DependencyObject o) => (string?)o.GetValue(ShowInProperty);
    public static void SetShowIn(DependencyObject o, string? v) => o.SetValue(ShowInProperty, v);

    static void OnShowInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Track gives the element its own reference to the theme resource, so chrome changes reach
        // OnChromeChanged on it directly.
        Track(fe);
        UpdateVisibility(fe);
    }

    static void UpdateVisibility(FrameworkElement fe)
    {
        var show = GetShowIn(fe);
        // Visible only on an exact ordinal match: ShowIn "Standard" stays collapsed when the
        // chrome is null or an unknown name, even though IsStandard counts those as standard, and
        // a null ShowIn always collapses.
        fe.Visibility = show is not null && String.Equals(GetChrome(fe), show, StringComparison.Ordinal)
            ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>Metni büyük harfe çevirir; metin olmayan değerler olduğu gibi geçer.</summary>
public sealed class HisarUpperConverter : IValueConverter
{
    /// <summary>
    /// Non-string values, null included, pass through unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is string s ? SiteTreeBuilder.Upper(s) : value;
    /// <summary>
    /// The converter is one-way, so converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
