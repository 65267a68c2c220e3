using System.Windows.Media;

namespace ObnoTra.Services;

/// <summary>
/// Canonical element colors — one record per theme, held below the skin layer.
/// </summary>
public sealed record ThemeTokens(
    Color Success,
    Color Warning,
    Color Danger,
    Color Info,
    Color Text,
    Color Muted,
    Color Faint,
    Color Disabled,
    Color OnAccent,
    Color FocusRing,
    Color Overlay,
    Color ScrollThumb,
    Color ScrollThumbHover,
    Color ScrollThumbPressed,
    Color StatusText,
    Color ControlStroke
);
