using System.Windows.Media;

namespace ObnoTra.Services;

/// <summary>
/// Definizione di un tema: identità, token di base della palette e token
/// semantici opzionali.
/// </summary>
public sealed record ThemePalette(string Code, string Name, string Tagline, bool Dark, string IconSet,
    // ── token di base ──
    string Bg, string Bg2, string Surface, string Surface2, string Border, string Text,
    string Accent, string Accent2, string Accent3, string Folder, string Orange,
    string Caption, bool CaptionLightText, string Shadow, double ShadowOpacity,
    double Radius, string Font, string Mono)
{
    /// <summary>Sfondo del tema come colore.</summary>
    public Color BgColor => Themes.Hex(Bg);

    /// <summary>Altezza riga elenco file.</summary>
    public double RowHeight { get; init; } = 32;

    /// <summary>Alpha (0..255) del "wash" accent sulla riga selezionata.</summary>
    public byte SelectionAlpha { get; init; } = 38;

    /// <summary>Forma delle barre di sistema ("Standard" per default).</summary>
    public string Chrome { get; init; } = "Standard";

    // ── token semantici per-tema: colori con valenza operativa.

    /// <summary>Riempimento dei pulsanti primari (--primary-fill).</summary>
    public string PrimaryFill { get; init; }

    /// <summary>Hover del primario (--primary-hover).</summary>
    public string PrimaryHover { get; init; }

    /// <summary>Pressed del primario (--primary-pressed).</summary>
    public string PrimaryPressed { get; init; }

    /// <summary>Bordo del primario (--primary-border).</summary>
    public string PrimaryBorder { get; init; }

    /// <summary>Ampiezza dell'alone del primario (--primary-glow).</summary>
    public double PrimaryGlow { get; init; } = 0.5;

    /// <summary>Riempimento della riga file selezionata (--selection-fill).</summary>
    public string SelectionFill { get; init; }

    /// <summary>Inchiostro nelle celle della riga selezionata (--selection-text).</summary>
    public string SelectionText { get; init; }

    /// <summary>Tinta dell'hover di tastiera senza selezione (--hover-fill).</summary>
    public string HoverFill { get; init; }

    /// <summary>Riempimento della barra di stato (--status-fill).</summary>
    public string StatusFill { get; init; }

    /// <summary>Inchiostro della barra di stato (--status-ink).</summary>
    public string StatusInk { get; init; }

    /// <summary>Riempimento delle barre accent/caption (--decor).</summary>
    public string Decor { get; init; }

    /// <summary>Tinta delle fasce (--band).</summary>
    public string Band { get; init; }

    // ── inchiostri semantici (avviso, successo, errore, info).

    /// <summary>Testo neutro/voci spente (--ink-muted).</summary>
    public string InkMuted { get; init; }

    /// <summary>Successo (--ink-success).</summary>
    public string InkSuccess { get; init; }

    /// <summary>Avviso (--ink-warning).</summary>
    public string InkWarning { get; init; }

    /// <summary>Errore (--ink-danger).</summary>
    public string InkDanger { get; init; }

    /// <summary>Informativo (--ink-info).</summary>
    public string InkInfo { get; init; }
}
