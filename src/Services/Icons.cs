using System;
using System.Collections.Generic;
using System.Linq;
#if WINDOWS
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
#endif

namespace ObnoTra.Services;

/// <summary>
/// Uygulama ikonları sabitlerde Fluent kodu olarak yazılır ("\uE710"). Seçilen ikon
/// takımına göre çalışırken yeniden dağıtılır; böylece Segoe Fluent'in olmadığı
/// (Win10 ve altı) sistemlerde hayalet karakter yerine MDL2/sembol dizilir.
/// XAML içbaklayıcıları <c>{DynamicResource Icon.&lt;kod&gt;}</c>, kod-içi atamalar
/// <see cref="Bind(TextBlock,string)"/> kullanır.
/// </summary>
public static class Icons
{
    /// <summary>(kod, ad, font). Fallback zinciri virgülle birleştirilir: Fluent → MDL2 → sembol.</summary>
    public static readonly (string Id, string Name, string Fonts)[] Sets =
    {
        ("fluent", "Fluent (Windows 11)", "Segoe Fluent Icons, Segoe MDL2 Assets"),
        ("mdl2", "MDL2 (Windows 10)", "Segoe MDL2 Assets, Segoe Fluent Icons"),
        ("symbol", "Klasik (Segoe UI Symbol)", "Segoe UI Symbol, Segoe UI Emoji"),
        ("emoji", "Emoji", "Segoe UI Emoji, Segoe UI Symbol"),
        // Piksel seti: özel piksel font; yoksa Fluent/MDL2'ye düşer.
        ("piksel", "Piksel (obnoTra)", "obnoTra Piksel, Segoe Fluent Icons, Segoe MDL2 Assets"),
    };

    /// <summary>Fluent kodu → (sembol, emoji). Piksel seti özeldir (tek Fluent yerine piksel font).</summary>
    private static readonly Dictionary<char, (string S, string E)> Map = new()
    {
        ['\uE70D'] = ("▾", "🔽"), ['\uE70E'] = ("▴", "🔼"), ['\uE70F'] = ("✎", "✏️"),
        ['\uE710'] = ("✚", "➕"), ['\uE711'] = ("✕", "❌"), ['\uE713'] = ("⚙", "⚙️"),
        ['\uE71B'] = ("🔗", "🔗"), ['\uE71C'] = ("▽", "🔽"), ['\uE721'] = ("🔍", "🔍"),
        ['\uE72A'] = ("→", "➡️"), ['\uE72B'] = ("←", "⬅️"), ['\uE72C'] = ("⟳", "🔄"),
        ['\uE72E'] = ("🔒", "🔒"), ['\uE74A'] = ("↑", "⬆️"), ['\uE74D'] = ("🗑", "🗑️"),
        ['\uE74E'] = ("💾", "💾"), ['\uE753'] = ("☁", "☁️"), ['\uE76C'] = ("▸", "▶️"),
        ['\uE770'] = ("💻", "🖥️"), ['\uE774'] = ("🌐", "🌐"), ['\uE7B3'] = ("👁", "👁️"),
        ['\uE7BA'] = ("⚠", "⚠️"), ['\uE7C3'] = ("📃", "📃"), ['\uE80F'] = ("⌂", "🏠"),
        ['\uE8A5'] = ("📄", "📄"), ['\uE8AC'] = ("✒", "📝"), ['\uE8B5'] = ("⤵", "📥"),
        ['\uE8B7'] = ("📁", "📁"), ['\uE8C8'] = ("⎘", "📋"), ['\uE8D8'] = ("⏏", "🔌"),
        ['\uE8E5'] = ("📂", "📂"), ['\uE8F4'] = ("🗂", "🗂️"), ['\uE8FF'] = ("↩", "↩️"),
        ['\uE968'] = ("🖧", "🗄️"), // sunucu (Connect)
        ['\uEC50'] = ("🗁", "📂"),   // üst dizin
        ['\uE90F'] = ("🔧", "🔧"),
        ['\uE945'] = ("⚡", "⚡"), ['\uE7E8'] = ("⏻", "🚪"), ['\uE8A9'] = ("⊞", "🗂️"),
        ['\uE8AB'] = ("⇄", "🔀"), ['\uE762'] = ("☑", "☑️"), ['\uE894'] = ("⌫", "🧹"),
        ['\uE895'] = ("⇅", "🔃"), ['\uE790'] = ("🎨", "🎨"), ['\uE756'] = ("⊳", "💻"),
        ['\uE823'] = ("🕒", "🕒"), ['\uE734'] = ("★", "⭐"), ['\uE728'] = ("☆", "🌟"),
        ['\uE72D'] = ("⇪", "📤"), ['\uE8FB'] = ("✔", "✅"), ['\uE9D9'] = ("⚕", "🩺"),
        ['\uE787'] = ("📅", "📅"), ['\uE768'] = ("▶", "▶️"), ['\uE769'] = ("⏸", "⏸️"),
        ['\uE81C'] = ("⟲", "🕰️"), ['\uE943'] = ("‹/›", "📜"), ['\uE8D7'] = ("🔑", "🔑"),
        ['\uE765'] = ("⌨", "⌨️"), ['\uE838'] = ("📂", "📂"), ['\uE946'] = ("ℹ", "ℹ️"),
        ['\uE783'] = ("✖", "❌"),
        ['\uE73E'] = ("✓", "✔️"),
        ['\uE9F5'] = ("⚙", "⏳"),
        ['\uE8FD'] = ("☰", "🗒️"),
        ['\uE7C4'] = ("▭", "🪟"),
        ['\uE896'] = ("⇩", "⬇️"),
        ['\uE898'] = ("⇧", "⬆️"),
        ['\uE8A7'] = ("↗", "↗️"),
        ['\uE8CE'] = ("🖥", "🖥️"),
        ['\uE8A1'] = ("▤", "🪟"),
        ['\uE8CB'] = ("⇅", "↕️"),
        ['\uE8A3'] = ("🔎", "🔎"),
        ['\uE923'] = ("❐", "👯"),
        ['\uE9D2'] = ("📊", "📊"),   // Chart
        ['\uE8E9'] = ("Aa", "🔤"),   // Font
        ['\uE9F9'] = ("📈", "📈"),
        ['\uE724'] = ("➤", "📨"),   // Send
        ['\uE897'] = ("?", "❓"),   // Help
        ['\uE7BC'] = ("📖", "📖"),
        ['\uE7B8'] = ("🗃", "🗃️"),
        ['\uE8C6'] = ("✂", "✂️"),   // Cut
        ['\uE77F'] = ("📋", "📋"),
        ['\uE8EF'] = ("🖩", "🧮"),   // Calculator
    };

    /// <summary>MDL2 setinde farklı koda düşen Fluent ikonları.</summary>
    private static readonly Dictionary<char, char> Mdl2 = new()
    {
        ['\uE8B7'] = '\uF12B', // Folder
        ['\uE838'] = '\uED25', // FolderOpen
    };

    /// <summary>
    /// Only these codes get an Icon.XXXX resource. Other glyphs cannot follow a set change.
    /// </summary>
    public static IEnumerable<char> Known => Map.Keys;

    /// <summary>Geçerli set "piksel" (özel piksel font) mi?</summary>
    public static bool IsPixel => Current == PikselCode;

#if WINDOWS
    /// <summary>Piksel seti etkinken yazı boyutunu 16'nın katına oturtan ve keskin (aliased) çizimi açan attached property.</summary>
    public static readonly DependencyProperty PixelProperty =
        DependencyProperty.RegisterAttached("Pixel", typeof(bool), typeof(Icons),
            new PropertyMetadata(false, OnPixelChanged));
    /// <summary>Piksel modu kapanınca geri yüklenmek üzere özgün yazı boyutu ve bunun yerel değer olup olmadığı.</summary>
    private static readonly DependencyProperty BaseSizeProperty =
        DependencyProperty.RegisterAttached("BaseSize", typeof(double), typeof(Icons),
            new PropertyMetadata(double.NaN));
    /// <summary>
    /// Records whether the original size was a local value. On restore, this decides between
    /// setting it back and clearing it so a style or inherited size shows again.
    /// </summary>
    private static readonly DependencyProperty BaseLocalProperty =
        DependencyProperty.RegisterAttached("BaseLocal", typeof(bool), typeof(Icons),
            new PropertyMetadata(false));
    public static bool GetPixel(DependencyObject o) => (bool)o.GetValue(PixelProperty);
    public static void SetPixel(DependencyObject o, bool v) => o.SetValue(PixelProperty, v);

#endif
    /// <summary>Piksel-set boyutunu 16'nın tam katına (en az 16) oturtur.</summary>
    public static double SnapSize(double size) => Math.Max(16, Math.Round(size / 16.0) * 16.0);

#if WINDOWS
    /// <summary>
    /// Elements other than TextBlock, Control and TextElement return null and are left untouched by
    /// pixel sizing.
    /// </summary>
    private static DependencyProperty? SizeProp(DependencyObject d) =>
        d is TextBlock ? TextBlock.FontSizeProperty :
        d is Control ? Control.FontSizeProperty :
        d is TextElement ? TextElement.FontSizeProperty : null;

    /// <summary>Bir ikonun yazı boyutunu (px) ayarlar. Piksel modunda <see cref="SnapSize"/> uygulanır,
    /// özgün değer piksel modu kapanınca geri yüklenmek üzere saklanır.</summary>
    public static void SetIconSize(DependencyObject d, double size)
    {
        var prop = SizeProp(d);
        if (prop == null) return;
        if (GetPixel(d))
        {
            d.SetValue(BaseSizeProperty, size);
            d.SetValue(BaseLocalProperty, true);
            // Rounding uses Math.Round's to-even default. 20 gives 16, 24 gives 32, 40 gives 32,
            // and anything under 24 gives 16.
            d.SetValue(prop, SnapSize(size));
        }
        else
        {
            d.SetValue(prop, size);
        }
    }

    private static void OnPixelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var prop = SizeProp(d);
        if (prop == null) return;
        if ((bool)e.NewValue)
        {
            // A base stored earlier by SetIconSize takes priority over the current, possibly
            // already snapped, size.
            double baseSize = (double)d.GetValue(BaseSizeProperty);
            if (double.IsNaN(baseSize))
            {
                baseSize = (double)d.GetValue(prop);
                d.SetValue(BaseSizeProperty, baseSize);
                d.SetValue(BaseLocalProperty, !ReferenceEquals(d.ReadLocalValue(prop), DependencyProperty.UnsetValue));
            }
            d.SetValue(prop, SnapSize(baseSize));
            // Rendering options are only set on FrameworkElement. A TextElement such as a Run only
            // gets its size snapped.
            if (d is FrameworkElement fe)
            {
                d.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.Aliased);
                d.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
                fe.UseLayoutRounding = true;
            }
        }
        else
        {
            // NaN means pixel mode never changed the size, so there is nothing to restore.
            double baseSize = (double)d.GetValue(BaseSizeProperty);
            if (!double.IsNaN(baseSize))
            {
                if ((bool)d.GetValue(BaseLocalProperty)) d.SetValue(prop, baseSize);
                else d.ClearValue(prop);
                d.ClearValue(BaseSizeProperty);
                d.ClearValue(BaseLocalProperty);
            }
            if (d is FrameworkElement)
            {
                d.ClearValue(TextOptions.TextRenderingModeProperty);
                d.ClearValue(TextOptions.TextFormattingModeProperty);
            }
        }
    }

#endif
    public static string Current { get; private set; } = "fluent";

#if WINDOWS
    /// <summary>Yeni bir ikon takımı uygular ve bağlı her şeyi canlı yeniden çizdirir.</summary>
    public static void Apply(string set)
    {
        // An unknown id falls back to "fluent", so Current always names an entry in Sets.
        Current = Sets.Any(s => s.Id == set) ? set : "fluent";
        var app = Application.Current;
        // Without a running Application, only Current changes and no resources are published.
        if (app == null) return;

        // A fresh dictionary each time: swapping it in makes every DynamicResource and
        // SetResourceReference lookup re-resolve, which redraws icons live.
        var dict = new ResourceDictionary
        {
            ["IconFont"] = Font,
            ["IconPixel"] = Current == PikselCode,
        };
        foreach (var k in Map.Keys) dict["Icon." + ((int)k).ToString("X4")] = G(k.ToString());
        dict[ConnectKey] = Current == PikselCode ? "\uE945" : G("\uE968");

        var merged = app.Resources.MergedDictionaries;
        // The previous icon dictionary is removed so merged dictionaries do not pile up on every
        // switch.
        if (_dict != null) merged.Remove(_dict);
        merged.Add(dict);
        _dict = dict;
    }
    private static ResourceDictionary? _dict;
#endif
    public const string PikselCode = "piksel";
    public const string ConnectKey = "Icon.Connect";
#if WINDOWS
    /// <summary>
    /// FirstOrDefault on a tuple array gives a default tuple whose Fonts is null, so ?? falls back
    /// to the first set's fonts.
    /// </summary>
    public static FontFamily Font => Themes.Family(Sets.FirstOrDefault(s => s.Id == Current).Fonts ?? Sets[0].Fonts);

#endif
    /// <summary>Fluent kodunu geçerli takımın karşılığına çevirir.</summary>
    public static string G(string fluent) => Current == "fluent" || Current == PikselCode || fluent.Length == 0
        ? fluent
        : (Current == "mdl2"
            ? (Mdl2.TryGetValue(fluent[0], out var m) ? m.ToString() : fluent)
            : (Map.TryGetValue(fluent[0], out var v) ? (Current == "emoji" ? v.E : v.S) : fluent));

    /// <summary>Bilinen bir Fluent kodunun XAML kaynak adı; değilse null.</summary>
    public static string? Key(string fluent) => fluent.Length > 0 && Map.ContainsKey(fluent[0])
        ? "Icon." + ((int)fluent[0]).ToString("X4") : null;

#if WINDOWS
    /// <summary>Kod-içi atama: bilinen ikonu canlı bağla, bilinmeyeni düz yaz (ve fontu ikon yap).</summary>
    public static TextBlock Bind(TextBlock tb, string fluent)
    {
        var k = Key(fluent);
        // An unknown code is written once as given and is not translated or updated when the set
        // changes.
        if (k != null) tb.SetResourceReference(TextBlock.TextProperty, k); else tb.Text = fluent;
        tb.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        // Binding Pixel to the IconPixel resource fires OnPixelChanged whenever Apply switches to
        // or from the pixel set.
        tb.SetResourceReference(PixelProperty, "IconPixel");
        return tb;
    }

    /// <summary>
    /// Same as the TextBlock overload, for buttons and other content controls.
    /// </summary>
    public static T Bind<T>(T cc, string fluent) where T : ContentControl
    {
        var k = Key(fluent);
        if (k != null) cc.SetResourceReference(ContentControl.ContentProperty, k); else cc.Content = fluent;
        cc.SetResourceReference(Control.FontFamilyProperty, "IconFont");
        cc.SetResourceReference(PixelProperty, "IconPixel");
        return cc;
    }

#endif
}
