using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;

namespace ObnoTra.Views;

/// <summary>
/// <see cref="GalnozoMessage"/> penceresinin arayüzden bağımsız kararları: düğmeler, varsayılan ve kapatma
/// sonuçları, etiketler, ikon, ses ve pano metni.
/// </summary>
internal static class GalnozoMessageModel
{
    /// <summary>Verilen düğme kümesine karşılık gelen sonuçlar, gösterim sırasıyla.</summary>
    internal static MessageBoxResult[] Buttons(MessageBoxButton buttons) =>
        buttons switch
        {
            MessageBoxButton.OK => [MessageBoxResult.OK],
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => throw new ArgumentOutOfRangeException(nameof(buttons)),
        };

    /// <summary>
    /// İstenen varsayılan sonuç düğme kümesinde varsa odur; yoksa ilk düğme.
    /// </summary>
    internal static MessageBoxResult Default(MessageBoxButton buttons, MessageBoxResult requested) =>
        Buttons(buttons).Contains(requested) ? requested : Buttons(buttons)[0];

    /// <summary>
    /// ESC veya kapatma düğmesinin karşılık geldiği sonuç. YesNo'da yoktur (null).
    /// </summary>
    internal static MessageBoxResult? Dismiss(MessageBoxButton buttons) =>
        buttons switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => null,
            _ => throw new ArgumentOutOfRangeException(nameof(buttons)),
        };

    /// <summary>
    /// Pencere bir düğmeyle yanıtlanmadan kapatıldığında döndürülen sonuç.
    /// </summary>
    internal static MessageBoxResult Unanswered(MessageBoxButton buttons) =>
        buttons switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => throw new ArgumentOutOfRangeException(nameof(buttons)),
        };

    /// <summary>Sonuca karşılık gelen düğme etiketi.</summary>
    internal static string Label(MessageBoxResult result) =>
        result switch
        {
            MessageBoxResult.OK => "Tamam",
            MessageBoxResult.Cancel => "İptal",
            MessageBoxResult.Yes => "Evet",
            MessageBoxResult.No => "Hayır",
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };

    /// <summary>Düğmenin klavye kısayolu alıp almadığı (Evet ve Hayır).</summary>
    internal static bool HasAccessKey(MessageBoxResult result) =>
        result is MessageBoxResult.Yes or MessageBoxResult.No;

    /// <summary>Etiketteki alt çizgileri kaçırır, istenirse başa kısayol işareti koyar.</summary>
    internal static string AccessLabel(string label, bool accessKey) =>
        (accessKey ? "_" : "") + label.Replace("_", "__");

    /// <summary>İkonun adı; ikon yoksa null.</summary>
    internal static string? IconName(MessageBoxImage icon) =>
        icon switch
        {
            MessageBoxImage.Error => "Hata",
            MessageBoxImage.Warning => "Uyarı",
            MessageBoxImage.Question => "Soru",
            MessageBoxImage.Information => "Bilgi",
            _ => null,
        };

    /// <summary>Pencere gösterilirken çalınan ses; ikon yoksa null.</summary>
    internal static SystemSound? Sound(MessageBoxImage icon) =>
        icon switch
        {
            MessageBoxImage.Error => SystemSounds.Hand,
            MessageBoxImage.Warning => SystemSounds.Exclamation,
            MessageBoxImage.Question => SystemSounds.Question,
            MessageBoxImage.Information => SystemSounds.Asterisk,
            _ => null,
        };

    /// <summary>Panoya kopyalanan metin.</summary>
    internal static string ClipboardText(string caption, string text, IEnumerable<string> labels) =>
        string.Join(Environment.NewLine, [
            "---------------------------",
            caption,
            "---------------------------",
            text,
            "---------------------------",
            string.Join("   ", labels),
            "---------------------------",
        ]);
}
