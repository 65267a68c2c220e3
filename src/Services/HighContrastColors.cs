/*
 * Holds a named set of eight high-contrast palette colors and hands out matching brushes, either
 * as a live view of the system palette or as a fixed palette. The parameterless constructor,
 * reached through System, snapshots the SystemColors values and sets _system, so every brush
 * property returns the shared SystemColors brush instead of building one. Other instances create a
 * frozen SolidColorBrush per color on first access and cache it in the matching field. The fixed
 * palettes are built from hex strings through Themes.Hex, and every static palette property
 * returns a new instance on each read.
 */
using System.Windows;
using System.Windows.Media;
using Color=System.Windows.Media.Color;
using SystemColors=System.Windows.SystemColors;

namespace ObnoTra.Services;

/// <summary>Sistem palet anlık görüntüsü ya da sabit açık-zemin/koyu-zemin palet — tek kuraldan türeyen kimlik bazlı fırçalar.</summary>
public sealed class HighContrastColors
{
    /// <summary>
    /// When true, brush properties return SystemColors brushes, while the Color properties keep the
    /// values read at construction.
    /// </summary>
    private readonly bool _system;
    /// <summary>
    /// Lazily filled brush caches, one per color; they stay null for system instances because the
    /// _system branch is taken first.
    /// </summary>
    private System.Windows.Media.Brush? _window, _windowText, _highlight, _highlightText,
        _buttonFace, _buttonText, _grayText, _hotTrack;

    public Color Window { get; }
    public Color WindowText { get; }
    public Color Highlight { get; }
    public Color HighlightText { get; }
    public Color ButtonFace { get; }
    public Color ButtonText { get; }
    public Color GrayText { get; }
    public Color HotTrack { get; }

    public string Name { get; }

    public HighContrastColors(string name, Color window, Color windowText, Color highlight,
        Color highlightText, Color buttonFace, Color buttonText, Color grayText, Color hotTrack)
    {
        Name = name; Window = window; WindowText = windowText; Highlight = highlight;
        HighlightText = highlightText; ButtonFace = buttonFace; ButtonText = buttonText;
        GrayText = grayText; HotTrack = hotTrack;
    }

    /// <summary>
    /// Captures the current SystemColors values; ButtonFace and ButtonText come from the Control
    /// and ControlText colors.
    /// </summary>
    private HighContrastColors() : this("Sistem",
        SystemColors.WindowColor, SystemColors.WindowTextColor, SystemColors.HighlightColor,
        SystemColors.HighlightTextColor, SystemColors.ControlColor, SystemColors.ControlTextColor,
        SystemColors.GrayTextColor, SystemColors.HotTrackColor)
    { _system = true; }

    /// <summary>
    /// Each read builds a new snapshot, so a read after a palette change gets the colors current at
    /// that moment.
    /// </summary>
    public static HighContrastColors System => new();

    /// <summary>
    /// Freezing makes the brush immutable and usable from any thread, which lets one cached
    /// instance be shared.
    /// </summary>
    static Brush F(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// The ??= builds the brush once per instance, and later reads return the same object.
    /// </summary>
    public Brush WindowBrush => _system ? SystemColors.WindowBrush : _window ??= F(Window);
    public Brush WindowTextBrush => _system ? SystemColors.WindowTextBrush : _windowText ??= F(WindowText);
    public Brush HighlightBrush => _system ? SystemColors.HighlightBrush : _highlight ??= F(Highlight);
    public Brush HighlightTextBrush => _system ? SystemColors.HighlightTextBrush : _highlightText ??= F(HighlightText);
    public Brush ButtonFaceBrush => _system ? SystemColors.ControlBrush : _buttonFace ??= F(ButtonFace);
    public Brush ButtonTextBrush => _system ? SystemColors.ControlTextBrush : _buttonText ??= F(ButtonText);
    public Brush GrayTextBrush => _system ? SystemColors.GrayTextBrush : _grayText ??= F(GrayText);
    public Brush HotTrackBrush => _system ? SystemColors.HotTrackBrush : _hotTrack ??= F(HotTrack);

    static Color H(string hex) => Themes.Hex(hex);

    /// <summary>Sistem palet desteği bulunmadığı ortamlarda/emülasyon denetimi için.</summary>
    public static HighContrastColors Black => new("Siyah", H("#000000"), H("#FFFFFF"), H("#1AEBFF"),
        H("#000000"), H("#000000"), H("#FFFFFF"), H("#3FF23F"), H("#FFFF00"));

    /// <summary>
    /// Builds a fresh array of four new palette instances, in this order, on every read.
    /// </summary>
    public static HighContrastColors[] Emulated => [Black, NightSky, Desert, TextEqualsHighlight];

    public static HighContrastColors NightSky => new("GeceGokyuzu", H("#000000"), H("#FFFFFF"), H("#D6B4FD"),
        H("#2B2B2B"), H("#000000"), H("#FFEE32"), H("#A6A6A6"), H("#8080FF"));

    public static HighContrastColors Desert => new("Col", H("#FFFAEF"), H("#3D3D3D"), H("#903909"), H("#FFF5E3"),
        H("#FFFAEF"), H("#202020"), H("#676767"), H("#1C5E75"));

    /// <summary>Seçim rengi metin rengiyle aynıdır.</summary>
    public static HighContrastColors TextEqualsHighlight => new("MetinEsitSecim", H("#000000"), H("#FFFF00"),
        H("#FFFF00"), H("#000000"), H("#000000"), H("#FFFF00"), H("#808080"), H("#00FFFF"));
}
