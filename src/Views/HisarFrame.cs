using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTra.Views;

/// <summary>
/// A framed panel with a caption. In the Arsiv and Terminal chromes it draws a line box with the
/// Label on top; in Standard it shows only its content. The look is the implicit HisarFrame style
/// in App.xaml; Role picks the line colour (Primary and Dialog in the accent, the rest muted).
/// </summary>
public class HisarFrame : ContentControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(HisarFrame), new PropertyMetadata(""));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty RoleProperty = DependencyProperty.Register(
        nameof(Role), typeof(HisarFrameRole), typeof(HisarFrame), new PropertyMetadata(HisarFrameRole.Primary));

    public HisarFrameRole Role
    {
        get => (HisarFrameRole)GetValue(RoleProperty);
        set => SetValue(RoleProperty, value);
    }

    public HisarFrame()
    {
        // The frame follows the ThemeChrome resource itself, so callers can read its chrome right
        // after construction (VaultLockWindow does).
        HisarChrome.Track(this);
    }

    /// <summary>
    /// The colour t of the way from a to b, channel by channel (0 = a, 1 = b). A brush that is not
    /// a solid colour counts as transparent.
    /// </summary>
    public static Color Mix(Brush a, Brush b, double t)
    {
        Color x = (a as SolidColorBrush)?.Color ?? Colors.Transparent, y = (b as SolidColorBrush)?.Color ?? Colors.Transparent;
        t = Math.Clamp(t, 0, 1);
        byte M(byte p, byte q) => (byte)Math.Round(p + (q - p) * t);
        return Color.FromArgb(M(x.A, y.A), M(x.R, y.R), M(x.G, y.G), M(x.B, y.B));
    }
}
