/*
 * Draws a one-row, ten-column strip of F1–F10 buttons whose labels come from what each key
 * actually does in the host window. Rebuild scans the window's unmodified F-key input bindings
 * through BuildTable, falling back to the pane function-key set, and turns each resulting
 * FKeyEntry into a templated button. Labels are looked up in Shortcuts first and otherwise taken
 * from the menu item showing the same gesture. Invoke sends both button clicks and key presses
 * through one path. It asks the focused list pane, the window command or the active pane,
 * depending on where the key is bound.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Alt alandaki F1–F10 şeridi. Etiket, tuşa gerçekten atanmış işlevi gösterir.
/// Atanmamış bir tuş boş kalır ve tıklanamaz.
///
/// Tıklama, klavyeyle aynı yoldan gider (<see cref="Invoke"/>).
/// </summary>
public sealed class FKeyStrip : Border
{
    public FKeyStrip()
    {
        Child = Grid;
        Height = 22;
        SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, "İşlev tuşları".T());
        // Window.GetWindow returns null until the strip is in a window, so the first build waits
        // for Loaded. A table that is already built is not rebuilt here.
        Loaded += (_, _) => { if (_entries.Count == 0) Rebuild(); };
    }

    /// <summary>Panele ait işlev tuşlarının gönderildiği etkin panel.</summary>
    public Func<PaneControl> ActivePane { get; set; } = null!;

    /// <summary>Pencere düzeyindeki tuş aynı zamanda bir panel işlev tuşuysa,
    /// önce bu panele sorulur.</summary>
    public Func<PaneControl> FocusedListPane { get; set; } = null!;

    /// <summary>
    /// Holds exactly ten cells, one per key from F1 to F10, in order.
    /// </summary>
    private readonly UniformGrid Grid = new() { Rows = 1, Columns = 10 };
    /// <summary>
    /// Stays empty until a Rebuild finds a host window. Entries exposes this same list.
    /// </summary>
    private IReadOnlyList<FKeyEntry> _entries = Array.Empty<FKeyEntry>();
    public IReadOnlyList<FKeyEntry> Entries => _entries;

    /// <summary>Tuş tablosunu içinde bulunulan pencerenin atamalarından yeniden kurar.</summary>
    public void Rebuild()
    {
        // With no host window, the method returns before touching the old entries and buttons, so
        // the strip keeps what it showed.
        var w = Window.GetWindow(this);
        if (w == null)
            return;
        _entries = BuildTable(w);
        Grid.Children.Clear();
        foreach (var e in _entries) Grid.Children.Add(MakeKey(e));
    }

    private static (string Short, string Long)? KnownLabel(ICommand? cmd, Key key)
    {
        // With no window command, the key's no-modifier pane action is used as the Shortcuts id
        // instead.
        var def = Shortcuts.Get(cmd != null ? MainWindow.IdFor(cmd) : Shortcuts.PaneActionFor(key, ModifierKeys.None));
        return def is null ? null : (def.ShortLabel, def.LongLabel);
    }

    /// <summary>
    /// Strips access-key underscores and trailing dots, ellipses and spaces, so "_Copy..." becomes
    /// "Copy".
    /// </summary>
    private static string Clean(string s) => s.Replace("_", "").TrimEnd('.', '…', ' ');

    /// <summary>
    /// Builds exactly ten entries, numbered 1 to 10. Unassigned keys are kept as blank placeholders
    /// so the grid positions always match the key numbers.
    /// </summary>
    public static IReadOnlyList<FKeyEntry> BuildTable(Window w)
    {
        var list = new List<FKeyEntry>();
        for (int i = 1; i <= 10; i++)
        {
            // F1 to F10 are consecutive Key values, so i = 3 gives F3.
            var key = Key.F1 + (i - 1);
            var binding = w.InputBindings.OfType<KeyBinding>()
                          .FirstOrDefault(b => b.Key == key && b.Modifiers == ModifierKeys.None);
            // Pencere ataması önce gelir; yoksa tuş panelin işlev tuşu olabilir.
            FKeySource src = binding != null
                ? FKeySource.Window
                : (PaneControl.FunctionKeys.Contains(key) ? FKeySource.Pane : FKeySource.None);
            if (src == FKeySource.None)
            {
                // Unassigned keys get an empty label and have no command.
                list.Add(new FKeyEntry(i, key, src, null, "", "F" + i));
                continue;
            }
            ICommand? cmd = binding?.Command;
            string label, tip;
            if (KnownLabel(cmd, key) is { } known)
            {
                tip = Clean(known.Long.T());
                var shortLabel = known.Short.T();
                // The short label is used when running in the default language or when a
                // translation for it exists. Otherwise the translated long label is shown, so the
                // strip does not show an untranslated short label next to translated text.
                label = L10n.IsDefault || shortLabel != known.Short ? shortLabel : tip;
            }
            else
            {
                // Bilinmeyen komutlarda etiket, aynı kısayolu gösteren menü öğesinin başlığıdır.
                var mi = FindMenuItem(w, "F" + i);
                // Headers that are not plain strings are ignored, and the tooltip falls back to
                // the bare key name.
                var h = mi?.Header as string;
                tip = h != null ? Clean(h) : "F" + i;
                label = tip;
            }
            // The tooltip appends the key, for example "Copy (F5)".
            list.Add(new FKeyEntry(i, key, src, cmd, label, $"{tip} (F{i})"));
        }
        return list;
    }

    /// <summary>
    /// Walks the logical tree depth-first and returns the first menu item whose gesture text
    /// matches exactly, or null.
    /// </summary>
    private static MenuItem? FindMenuItem(DependencyObject root, string gesture)
    {
        foreach (var o in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (o is MenuItem m && m.InputGestureText == gesture) return m;
            var deep = FindMenuItem(o, gesture);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>Tıklama ile tuşun <b>aynı</b> çalıştırıcısı: komut, CanExecute'u
    /// sağlanmadan çalıştırılmaz.</summary>
    public bool Invoke(FKeyEntry e)
    {
        if (e.Source == FKeySource.Window)
        {
            // A window-bound key that is also a pane function key is first offered to the focused
            // list pane. The window command runs only if that pane is missing or does not handle
            // the key.
            if (PaneControl.FunctionKeys.Contains(e.Key) && FocusedListPane?.Invoke() is { } fk
                && fk.RunFunctionKey(e.Key)) return true;
            var win = Window.GetWindow(this)!;
            if (e.Command is RoutedCommand rc)
            {
                // Routed commands are checked and run with the window as the target, so command
                // bindings along the window's route apply, just as for a key press.
                if (!rc.CanExecute(null, win)) return false;
                rc.Execute(null, win);
                return true;
            }
            // A null command or a failed CanExecute reports false without running anything.
            if (e.Command?.CanExecute(null) != true) return false;
            e.Command.Execute(null);
            return true;
        }
        if (e.Source == FKeySource.Pane)               // etkin panelin işlev tuşu
            return ActivePane?.Invoke()?.RunFunctionKey(e.Key) == true;
        return false;                          // atanmamış: no-op
    }

    private Button MakeKey(FKeyEntry e)
    {
        // Tag carries the key number, which the template shows in the left badge. Focusable is
        // false so that clicking a key does not take keyboard focus from whatever had it.
        var b = new Button { Template = KeyTemplate, Tag = e.Number.ToString(),
                             Content = e.Label, Focusable = false,
                             IsEnabled = e.Assigned, ToolTip = e.Assigned ? e.ToolTip : null,
                             Cursor = e.Assigned ? System.Windows.Input.Cursors.Hand : null };
        // Resource references follow later changes to the MonoFont and FontSizeSmall resources.
        b.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        b.SetResourceReference(Control.FontSizeProperty, "FontSizeSmall");
        AutomationProperties.SetName(b, e.Assigned
            ? $"F{e.Number} {e.Label}"
            : string.Format("F{0}: atanmamış".T(), e.Number));
        // Only assigned keys get a click handler. The closure captures this entry, so a Rebuild is
        // needed to pick up new bindings.
        if (e.Assigned) b.Click += (_, _) => Invoke(e);
        return b;
    }

    /// <summary>Sol rozette tuş numarası, sağda etiket; fare üstü, basılı ve
    /// devre dışı durumları şablonun tetikleyicileriyle çizilir.</summary>
    private static readonly ControlTemplate KeyTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate TargetType=\"Button\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
        "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">\r\n" +
        "    <Grid Margin=\"0,0,2,0\" SnapsToDevicePixels=\"True\" Background=\"Transparent\">\r\n" +
        "        <Grid.ColumnDefinitions>\r\n" +
        "            <ColumnDefinition Width=\"22\" />\r\n" +
        "            <ColumnDefinition Width=\"*\" />\r\n" +
        "        </Grid.ColumnDefinitions>\r\n" +
        "        <Border Background=\"{DynamicResource ApplicationBackgroundBrush}\">\r\n" +
        "            <TextBlock x:Name=\"num\" Text=\"{TemplateBinding Tag}\" Foreground=\"{DynamicResource FolderBrush}\"\r\n" +
        "                       HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" FontWeight=\"SemiBold\" />\r\n" +
        "        </Border>\r\n" +
        "        <Border x:Name=\"lab\" Grid.Column=\"1\" Background=\"{DynamicResource PrimaryButtonBrush}\" BorderThickness=\"1\" BorderBrush=\"Transparent\">\r\n" +
        "            <TextBlock x:Name=\"txt\" Text=\"{TemplateBinding Content}\" Foreground=\"{DynamicResource OnAccentBrush}\" Margin=\"4,0\" VerticalAlignment=\"Center\"\r\n" +
        "                       TextTrimming=\"CharacterEllipsis\" />\r\n" +
        "        </Border>\r\n" +
        "    </Grid>\r\n" +
        "    <ControlTemplate.Triggers>\r\n" +
        "        <Trigger Property=\"IsMouseOver\" Value=\"True\">\r\n" +
        "            <Setter TargetName=\"lab\" Property=\"BorderBrush\" Value=\"{DynamicResource PrimaryButtonBorderBrush}\" />\r\n" +
        "        </Trigger>\r\n" +
        "        <Trigger Property=\"IsPressed\" Value=\"True\">\r\n" +
        "            <Setter TargetName=\"lab\" Property=\"Background\" Value=\"{DynamicResource PrimaryButtonPressedBrush}\" />\r\n" +
        "        </Trigger>\r\n" +
        "        <Trigger Property=\"IsEnabled\" Value=\"False\">\r\n" +
        "            <Setter TargetName=\"lab\" Property=\"Background\" Value=\"{DynamicResource BandBrush}\" />\r\n" +
        "            <Setter TargetName=\"lab\" Property=\"BorderBrush\" Value=\"Transparent\" />\r\n" +
        "            <Setter TargetName=\"num\" Property=\"Opacity\" Value=\"0.55\" />\r\n" +
        "        </Trigger>\r\n" +
        "    </ControlTemplate.Triggers>\r\n" +
        "</ControlTemplate>");
}
