/*
 * Looks up HTML tags in a fixed in-memory table, with no network access. Describe strips any
 * leading '<' and '/' and any trailing '>' from its argument and looks the rest up without regard
 * to case. It returns the name in angle brackets followed by the description, or null when the tag
 * is unknown. For "</TD>" the key becomes "TD", which matches "td", so the result begins "<TD> —
 * ". Surrounding whitespace is not trimmed, so " div" finds nothing.
 */
namespace ObnoTra.Services;

/// <summary>
/// Yerel HTML etiket başvurusu: Türkçe kısa açıklamalar, internet gerektirmez.
/// </summary>
public static class HtmlTagHelp
{
    /// <summary>Etiket adından açıklama (bulunamazsa null).</summary>
    public static string? Describe(string tag) =>
        Tags.TryGetValue(tag.TrimStart('<', '/').TrimEnd('>'), out var d) ? $"<{tag.TrimStart('<', '/').TrimEnd('>')}> — {d}" : null;

    /// <summary>Bilinen etiket sayısı.</summary>
    public static int Count => Tags.Count;

    /// <summary>
    /// The table is built once, when the type is first used, so each L10n.T call here runs a single
    /// time and its result is kept. Keys ignore case, and '!' is not stripped, so "&lt;!DOCTYPE"
    /// reaches the "!doctype" entry. Because this initializer uses indexer syntax, a repeated key
    /// would overwrite the earlier entry rather than throw.
    /// </summary>
    private static readonly Dictionary<string, string> Tags = new(StringComparer.OrdinalIgnoreCase)
    {
        ["html"] = L10n.T("Belge kökü."),
        ["head"] = L10n.T("Üst bilgi: başlık, meta, stil ve betik bağlantıları."),
        ["body"] = L10n.T("Görünen içerik."),
        ["title"] = L10n.T("Sekme/pencere başlığı; arama motorları için önemli."),
        ["meta"] = L10n.T("Üst veri: charset, viewport, description…"),
        ["link"] = L10n.T("Dış kaynak bağlantısı (çoğunlukla stylesheet)."),
        ["script"] = L10n.T("JavaScript; src ile dış dosya. defer/async yükleme sırasını belirler."),
        ["style"] = L10n.T("Satır içi CSS."),
        ["div"] = "Genel blok kap.", ["span"] = L10n.T("Genel satır içi kap."), ["p"] = "Paragraf.",
        ["a"] = L10n.T("Bağlantı; href hedef, target=_blank yeni sekme (rel=noopener ekleyin)."),
        ["img"] = L10n.T("Görsel; src, alt (erişilebilirlik), width/height (yerleşim sıçramasını önler)."),
        ["ul"] = L10n.T("Sırasız liste."), ["ol"] = L10n.T("Sıralı liste."), ["li"] = L10n.T("Liste öğesi."),
        ["table"] = "Tablo.", ["thead"] = L10n.T("Tablo başlık bölümü."), ["tbody"] = L10n.T("Tablo gövdesi."),
        ["tr"] = L10n.T("Tablo satırı."), ["td"] = L10n.T("Tablo hücresi."), ["th"] = L10n.T("Başlık hücresi."),
        ["form"] = "Form; action hedef, method GET/POST.", ["input"] = L10n.T("Giriş alanı; type: text, email, password, checkbox, file…"),
        ["textarea"] = L10n.T("Çok satırlı metin alanı."), ["select"] = L10n.T("Açılır liste."),
        ["option"] = L10n.T("Liste seçeneği."), ["button"] = L10n.T("Düğme; type=submit/button/reset."),
        ["label"] = L10n.T("Alan etiketi; for ile input'a bağlanır."),
        ["h1"] = L10n.T("En üst başlık (sayfada bir tane)."), ["h2"] = L10n.T("İkinci düzey başlık."), ["h3"] = L10n.T("Üçüncü düzey başlık."),
        ["header"] = L10n.T("Sayfa/bölüm üst alanı."), ["footer"] = "Alt bilgi.", ["nav"] = L10n.T("Gezinme bağlantıları."),
        ["main"] = L10n.T("Ana içerik (sayfada bir tane)."), ["section"] = L10n.T("Tematik bölüm."), ["article"] = L10n.T("Bağımsız içerik (yazı, ürün)."), ["aside"] = L10n.T("Yan içerik."),
        ["br"] = L10n.T("Satır sonu."), ["hr"] = L10n.T("Yatay çizgi / tematik kopuş."), ["strong"] = L10n.T("Önemli (kalın)."), ["em"] = "Vurgu (italik).",
        ["code"] = L10n.T("Satır içi kod."), ["pre"] = L10n.T("Biçimlendirilmiş metin bloğu."), ["iframe"] = L10n.T("Gömülü sayfa; sandbox ile kısıtlayın."),
        ["video"] = "Video; controls, autoplay (muted gerekir).", ["audio"] = "Ses.", ["canvas"] = L10n.T("Betikle çizim yüzeyi."), ["svg"] = L10n.T("Vektör grafik."),
        ["!doctype"] = L10n.T("Belge türü bildirimi; HTML5 için <!DOCTYPE html>."),
    };
}
