/*
 * Draws a small decorative picture whose shape depends on Kind and on the Chrome value from
 * HisarChrome, and takes no space when that value counts as standard. The constructor ties every
 * brush and font to theme resources, so a theme swap re-renders through AffectsRender, while a
 * Chrome change forces measure and render from OnPropertyChanged. ArtSize fixes the footprint,
 * MeasureOverride adds a gap below it, and OnRender centres it and hands off to one drawing
 * routine. Drawing works in whole device pixels through Px, D and R, so rectangle edges land on
 * pixel boundaries. PlayEntrance is a separate static helper that animates any element into view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObnoTra.Views;

/// <summary>Temaya göre çizilen piksel süsleme; Standard'da yer kaplamaz.</summary>
public sealed class HisarArt : FrameworkElement
{
    /// <summary>
    /// Kind affects measure as well as render because ArtSize picks the footprint from it.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        "Kind", typeof(HisarArtKind), typeof(HisarArt),
        new FrameworkPropertyMetadata(HisarArtKind.Remote,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public HisarArtKind Kind
    {
        get => (HisarArtKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>
    /// Registers a private brush property that re-renders on change; the constructor feeds each one
    /// from a resource, so drawing reads the current theme's brush.
    /// </summary>
    private static DependencyProperty Reg(string n)
        => DependencyProperty.Register(n, typeof(Brush), typeof(HisarArt),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyProperty DecorP = Reg("Decor");
    private static readonly DependencyProperty InkP = Reg("Ink");
    private static readonly DependencyProperty MutedP = Reg("Muted");
    private static readonly DependencyProperty LineP = Reg("Line");
    private static readonly DependencyProperty AccentP = Reg("Accent");
    private static readonly DependencyProperty SkyP = Reg("Sky");
    private static readonly DependencyProperty PanelP = Reg("Panel");
    private static readonly DependencyProperty MoonP = Reg("Moon");
    private static readonly DependencyProperty MonoP = DependencyProperty.Register("Mono", typeof(FontFamily), typeof(HisarArt), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    private static readonly DependencyProperty EmblemP = DependencyProperty.Register("Emblem", typeof(FontFamily), typeof(HisarArt), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public HisarArt()
    {
        // Track binds Chrome to the ThemeChrome resource on this element itself, so the art
        // follows the theme even where no ancestor carries the value.
        HisarChrome.Track(this);
        SetResourceReference(DecorP, "DecorBrush");
        SetResourceReference(InkP, "TextFillColorPrimaryBrush");
        SetResourceReference(MutedP, "MutedTextBrush");
        SetResourceReference(LineP, "CardStrokeColorDefaultBrush");
        SetResourceReference(AccentP, "BrandBlue");
        SetResourceReference(SkyP, "ApplicationBackgroundBrush");
        SetResourceReference(PanelP, "CardBackgroundFillColorDefaultBrush");
        SetResourceReference(MoonP, "FolderBrush");
        SetResourceReference(MonoP, "MonoFont");
        SetResourceReference(EmblemP, "EmblemFont");
        // The art is purely decorative, so it takes neither mouse hits nor keyboard focus.
        IsHitTestVisible = false;
        Focusable = false;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
    }

    private string Chrome => HisarChrome.GetChrome(this);
    private bool Terminal => Chrome == HisarChrome.Terminal;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // ChromeProperty is registered with Inherits only, not AffectsMeasure or AffectsRender, so
        // without these two calls a theme switch would leave the old size and picture.
        if (e.Property == HisarChrome.ChromeProperty)
        {
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Standard Şık'ta yer ayırmaz; Gece Tonu/Arşiv kendi sınırında kaç dip tutuyorsa.</summary>
    private Size ArtSize()
    {
        if (HisarChrome.IsStandard(Chrome))
            return new Size(0, 0);
        // Each when guard covers the whole pattern before it, so in Terminal, Search, Folder and
        // Queue fall through to 48×24, as does any unlisted kind in every non-standard chrome. The
        // Terminal Lock size equals NightFort's grid of 170×100 two-DIP cells.
        return Kind switch
        {
            HisarArtKind.Remote => Terminal ? new Size(60, 48) : new Size(120, 56),
            HisarArtKind.Search or HisarArtKind.Folder when !Terminal => new Size(64, 40),
            HisarArtKind.Queue when !Terminal => new Size(32, 32),
            HisarArtKind.Lock => Terminal ? new Size(340, 200) : new Size(64, 64),
            _ => new Size(48, 24),
        };
    }

    /// <summary>
    /// Vertical space left below the art; Lock gets more room than the other kinds.
    /// </summary>
    private double Gap => HisarChrome.IsStandard(Chrome) ? 0 : Kind == HisarArtKind.Lock ? 14 : 10;

    protected override Size MeasureOverride(Size availableSize)
    {
        var s = ArtSize();
        // A zero width means standard chrome, so the element stays 0×0 instead of reserving just
        // the gap. Example: non-Terminal Remote measures 120×66.
        return s.Width == 0 ? s : new Size(s.Width, s.Height + Gap);
    }

    /// <summary>
    /// Device pixels per DIP, floored at 0.5. Px rounds a DIP length to whole device pixels, never
    /// below 1, and D maps pixels back to DIPs; at 150% Px(120) is 180 and D(180) is 120.
    /// </summary>
    double Scale => Math.Max(0.5, VisualTreeHelper.GetDpi(this).DpiScaleX);
    int Px(double dip) => Math.Max(1, (int)Math.Round(dip * Scale));
    double D(int px) => px / Scale;

    /// <summary>
    /// An unset brush resource falls back to gray, so no drawing call gets a null fill.
    /// </summary>
    Brush B(DependencyProperty p) => (Brush)GetValue(p) ?? Brushes.Gray;

    void R(DrawingContext dc, Brush b, int x, int y, int w, int h)
    {
        // Empty or negative sizes draw nothing, which lets callers pass clipped lengths without
        // checking them.
        if (w <= 0 || h <= 0) return;
        double x0 = D(x), y0 = D(y), x1 = D(x + w), y1 = D(y + h);
        // The guidelines pin both edges to the pixel grid; at scale 1.5 a rectangle at x=3 and 2
        // pixels wide spans 2 to 3.33 DIP and still snaps to whole pixels.
        dc.PushGuidelineSet(new GuidelineSet(new[] { x0, x1 }, new[] { y0, y1 }));
        dc.DrawRectangle(b, null, new Rect(new Point(x0, y0), new Point(x1, y1)));
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var art = ArtSize();
        if (art.Width == 0) return; // Standard Şık: yer ayırmadı, çizilecek de yok
        // Horizontal offset in device pixels that centres the art when the element is wider than
        // its footprint; a narrower element starts at 0.
        int ox = Px(Math.Max(0, (ActualWidth - art.Width) / 2));

        if (Terminal)
        {
            switch (Kind)
            {
                case HisarArtKind.Remote: TowerBlocks(dc, ox); break;
                case HisarArtKind.Lock: NightFort(dc, ox); break;
                default: Prompt(dc, ox); break;
            }
        }
        else
        {
            switch (Kind)
            {
                case HisarArtKind.Remote: MapRoute(dc, ox); break; // haritaya iz
                case HisarArtKind.Queue: Glyph(dc, ox, 32, B(DecorP)); break;
                case HisarArtKind.Lock: Glyph(dc, ox, 64, B(DecorP)); break;
                default: MapCorner(dc, ox); break; // arama, klasör
            }
        }
    }

    /// <summary>Uzak: kesikli çerçeve içinde kesik çizgili bir rota, ucunda yıldız.</summary>
    void MapRoute(DrawingContext dc, int ox)
    {
        int w = Px(120), h = Px(56);
        // Stroke thickness in whole pixels; the added 0.01 keeps a scale a hair under an integer,
        // such as 1.9999, from dropping to 1.
        int t = Math.Max(1, (int)Math.Floor(Scale + 0.01));
        const double dash = 2, gap = 3;
        var line = new SolidColorBrush(HisarFrame.Mix(B(MutedP), B(PanelP), 0.45));
        line.Freeze();
        int d = Px(dash), g = Px(gap);
        // Each step advances one dash plus one gap, and Math.Min trims the last dash at the edge.
        // At scale 1 dashes are 2 px long every 5 px, with the top and bottom rows at y 0 and h-t.
        for (int x = 0; x < w; x += d + g) { R(dc, line, ox + x, 0, Math.Min(d, w - x), t); R(dc, line, ox + x, h - t, Math.Min(d, w - x), t); }
        for (int y = 0; y < h; y += d + g) { R(dc, line, ox, y, t, Math.Min(d, h - y)); R(dc, line, ox + w - t, y, t, Math.Min(d, h - y)); }
        var route = new StreamGeometry();
        using (var c = route.Open())
        {
            // The route is placed in DIPs from D(ox), not in device pixels, so only the frame and
            // star snap to pixels; it ends at (104,16), where the star is drawn.
            c.BeginFigure(new Point(D(ox) + 8, 48), false, false);
            c.QuadraticBezierTo(new Point(D(ox) + 32, 20), new Point(D(ox) + 60, 32), true, true);
            c.QuadraticBezierTo(new Point(D(ox) + 86, 44), new Point(D(ox) + 104, 16), true, true);
        }
        route.Freeze();
        // A dashed 1.5-DIP stroke with flat dash ends in the decor brush; the route itself has no
        // fill.
        var pen = new Pen(B(DecorP), 1.5) { DashStyle = new DashStyle(new[] { 2.5, 2.5 }, 0), DashCap = PenLineCap.Flat };
        pen.Freeze();
        dc.DrawGeometry(null, pen, route);
        // duraktaki yıldız
        Star(dc, ox + Px(104), Px(16), B(DecorP));
    }

    /// <summary>Dört kollu piksel yıldız.</summary>
    void Star(DrawingContext dc, int cx, int cy, Brush b)
    {
        // Arm unit in device pixels; at scale 1 Px(1.5) gives 2, so the centre is 4×4 and each arm
        // is 2 wide and 6 long, spanning 16 px tip to tip.
        int c = Px(1.5);
        R(dc, b, cx - c, cy - c, 2 * c, 2 * c);           // merkez
        R(dc, b, cx - c / 2, cy - 4 * c, c, 3 * c);       // düşey kol
        R(dc, b, cx - c / 2, cy + c, c, 3 * c);
        R(dc, b, cx - 4 * c, cy - c / 2, 3 * c, c);       // yatay kol
        R(dc, b, cx + c, cy - c / 2, 3 * c, c);
    }

    /// <summary>Arama ve klasör: iki karşı köşesi kertmeli bir çerçeve, ortasında yıldız.</summary>
    void MapCorner(DrawingContext dc, int ox)
    {
        int w = Px(64), h = Px(40);
        int t = Math.Max(1, (int)Math.Floor(Scale + 0.01));
        // s shortens the notch, arm is the bracket length and gap the diagonal inset of the notch;
        // at scale 1 the notch arms are 18-3-2=13 px.
        int s = Px(2), arm = Px(18), gap = Px(3);
        var gold = B(DecorP);
        // Draws an L bracket whose corner pixel is (x,y), with arms running along dx and dy; for a
        // negative direction the start moves back by arm-t so the arm ends on the corner, and the
        // notch is a shorter parallel L shifted gap pixels inward.
        void Corner(int x, int y, int dx, int dy)
        {
            // yatay kol
            R(dc, gold, dx > 0 ? x : x - arm + t, y, arm, t);
            // dikey kol
            R(dc, gold, x, dy > 0 ? y : y - arm + t, t, arm);
            // kertme
            int cx = x + dx * gap, cy = y + dy * gap, len = arm - gap - s;
            R(dc, gold, dx > 0 ? cx : cx - len + t, cy, len, t);
            R(dc, gold, cx, dy > 0 ? cy : cy - len + t, t, len);
        }
        Corner(ox, 0, +1, +1);
        // The second bracket's corner is the bottom-right pixel, so the two brackets face each
        // other across the frame.
        Corner(ox + w - t, h - t, -1, -1);
        Star(dc, ox + w / 2, h / 2, B(MutedP));
    }

    void Glyph(DrawingContext dc, int ox, double size, Brush b)
    {
        var fam = (FontFamily)GetValue(EmblemP);
        // Without an emblem font nothing is drawn.
        if (fam == null) return;
        var ft = new FormattedText("\uEE00", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(fam, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the single glyph in a size×size DIP box using its measured width and line
        // height.
        dc.DrawText(ft, new Point(D(ox) + (size - ft.WidthIncludingTrailingWhitespace) / 2, (size - ft.Height) / 2));
    }

    /// <summary>Terminal: dişli bir kule bloğu ve penceresi.</summary>
    void TowerBlocks(DrawingContext dc, int ox)
    {
        int u = Px(6);
        Brush line = B(LineP), fill = B(PanelP);
        // Centres a tower 10 units wide inside the 60-DIP footprint; it is 8 units tall, 48 DIP at
        // scale 1, which matches the Terminal Remote size.
        int x0 = ox + (Px(60) - 10 * u) / 2;
        // i takes 0, 2 and 4, so three merlons 2 units wide sit at units 0, 4 and 8 with 2-unit
        // gaps between them.
        for (int i = 0; i < 5; i += 2) R(dc, line, x0 + 2 * i * u, u, 2 * u, u);
        R(dc, line, x0, 2 * u, 10 * u, 6 * u);
        // The window is painted in the panel brush over the line-coloured body.
        R(dc, fill, x0 + 4 * u, 4 * u, 2 * u, 2 * u);
    }

    /// <summary>Terminal: istem işareti + imleç.</summary>
    void Prompt(DrawingContext dc, int ox)
    {
        // Falls back to Consolas when no MonoFont resource is set.
        var fam = (FontFamily)GetValue(MonoP) ?? new FontFamily("Consolas");
        var ft = new FormattedText(">", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(fam, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 20.0, B(AccentP), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(D(ox) + 6, 0));
        // The cursor starts 4 DIP past the prompt's measured width and is snapped to device
        // pixels, 12×3 DIP at 18 DIP down.
        int cx = ox + Px(6 + ft.WidthIncludingTrailingWhitespace + 4);
        R(dc, B(AccentP), cx, Px(18), Px(12), Px(3));
    }

    /// <summary>Kilit ekranı: gece, yıldızlar, ay ve hisar.</summary>
    void NightFort(DrawingContext dc, int ox)
    {
        int p = Px(2);
        // Every coordinate below is in grid cells of p device pixels; 170×100 cells give the
        // 340×200 DIP Lock footprint at scale 1.
        void U(Brush b, int x, int y, int w, int h) => R(dc, b, ox + x * p, y * p, w * p, h * p);
        // 2px ızgara üzerinde çizilir.
        Brush sky = B(SkyP), fill = B(PanelP), white = System.Windows.Media.Brushes.White,
              gold = B(DecorP), moon = B(MoonP), acc = B(AccentP);
        U(sky, 0, 0, 170, 100);                               // gökyüzü
        int[,] st = { { 10, 8 }, { 30, 20 }, { 52, 6 }, { 70, 16 }, { 96, 10 }, { 120, 22 }, { 140, 8 }, { 156, 18 }, { 20, 34 }, { 110, 36 }, { 64, 30 }, { 150, 40 } };
        for (int i = 0; i < st.GetLength(0); i++)             // on iki yıldız, elle yerleştirilmiş
        {
            // Every fourth star is 2 cells and every third is gold: index 0 is 2×2 gold, 3 is 1×1
            // gold and 4 is 2×2 white.
            int sz = (i % 4 == 0) ? 2 : 1;
            U(i % 3 == 0 ? gold : white, st[i, 0], st[i, 1], sz, sz);
        }
        U(moon, 128, 6, 6, 2); U(moon, 126, 8, 3, 6); U(moon, 128, 14, 6, 2); // ay: hilal
        U(gold, 0, 92, 170, 1);                               // Boğaz'ın sathı: ince çizgi
        // Surlar ve kule.
        U(fill, 60, 52, 50, 40);
        for (int i = 0; i < 5; i++) U(fill, 60 + i * 10, 46, 6, 6); // surun üzerindeki dişler
        U(fill, 76, 30, 18, 22);                              // kule
        for (int i = 0; i < 3; i++) U(fill, 76 + i * 6, 26, 4, 4);  // kuledeki dişler
        U(acc, 83, 37, 4, 6);                                 // pencere
        // Painted after the wall in the sky brush, so it cuts an opening; drawn earlier it would
        // be covered.
        U(sky, 80, 76, 10, 16);                               // kapı
        // Yatay tarama satırları.
        var scan = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0)); scan.Freeze();
        // Drawn last so the lines darken sky and fort alike, one row every 3 cells, half a cell
        // thick but at least 1 pixel.
        for (int y = 0; y < 100 * p; y += 3 * p) R(dc, scan, ox, y, 170 * p, Math.Max(1, p / 2));
    }

    /// <summary>Giriş animasyonu: Standard dışındaki temalarda süsleme belirerek açılır.</summary>
    public static void PlayEntrance(FrameworkElement target, bool terminal)
    {
        // Does nothing when the system turns client-area animation off or the target's chrome
        // counts as standard.
        if (!SystemParameters.ClientAreaAnimation || HisarChrome.IsStandard(HisarChrome.GetChrome(target))) return;
        var tf = new ScaleTransform(1, 1);
        target.RenderTransformOrigin = new Point(0.5, 0.5);
        // Replaces any existing render transform on the target and scales about its centre.
        target.RenderTransform = tf;
        var d = new Duration(TimeSpan.FromMilliseconds(terminal ? 220 : 200));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Terminal unfolds vertically from 2% height, while other chromes grow from 92% in both
        // axes; opacity fades in over the same duration without easing.
        if (terminal) tf.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.02, 1, d) { EasingFunction = ease });
        else
        {
            tf.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.92, 1, d) { EasingFunction = ease });
            tf.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.92, 1, d) { EasingFunction = ease });
        }
        target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, d));
    }
}
