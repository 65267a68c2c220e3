/*
 * Maps a TransferStatus to a theme brush for data binding. Tamamlandı, Hata and Aktarılıyor each
 * get their own resource brush. Any other status, or a value that is not a TransferStatus, gets
 * MutedTextBrush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ObnoTra.Services;

namespace ObnoTra;

public class StatusToBrush : IValueConverter
{
    public object Convert(object value, System.Type t, object p, CultureInfo c) =>
        value is TransferStatus s
            ? s switch
            {
                TransferStatus.Tamamlandı => Themes.Res("SuccessBrush"),
                TransferStatus.Hata => Themes.Res("DangerBrush"),
                TransferStatus.Aktarılıyor => Themes.Res("InfoBrush"),
                _ => Themes.Res("MutedTextBrush")
            }
            : Themes.Res("MutedTextBrush");
    /// <summary>
    /// The conversion is one-way only; binding a brush back to a status throws
    /// NotSupportedException.
    /// </summary>
    public object ConvertBack(object v, System.Type t, object p, CultureInfo c) => throw new System.NotSupportedException();
}
