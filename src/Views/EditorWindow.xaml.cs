/*
 * Hosts one remote file in an AvalonEdit editor: the constructor loads the local copy, applies
 * user settings and picks a highlighting definition from the file extension. Every text change
 * bumps a version counter and marks the window dirty. Saving writes the local copy first and then
 * awaits the caller-supplied upload delegate; the counter decides whether the upload covered every
 * edit. ApplyThemeColors picks a color scheme and feeds its colors into the active highlighting
 * definition through ApplyColors, restoring original brushes first. Closing asks before discarding
 * unsaved edits, saves asynchronously when asked to, and closes again only if that save left
 * nothing dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.AvalonEdit.Search;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Highlighting;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class EditorWindow : Window
{
    public static readonly RoutedCommand SaveCommand = new();
    public static readonly RoutedCommand GotoCommand = new();
    public static readonly RoutedCommand CloseCommand = new();

    /// <summary>
    /// Path of the local working copy; saving writes here before the upload delegate runs, and the
    /// HTML preview is placed beside it.
    /// </summary>
    private readonly string _localPath;
    /// <summary>
    /// Upload delegate supplied by the caller; true means the upload succeeded, and it may also
    /// throw.
    /// </summary>
    private readonly Func<Task<bool>> _saveAsync;
    private readonly string _fileName;
    private bool _dirty;
    /// <summary>
    /// Guards against overlapping saves: SaveAsync returns false while a save is already in flight.
    /// </summary>
    private bool _saving;
    private int _editVersion;          // düzenleme sayacı: kaydederken yapılan yeni değişiklikleri ayırt eder
    /// <summary>
    /// Scheme last chosen by ApplyThemeColors; stays null until then, and ApplySchemeToHighlighting
    /// does nothing while it is null.
    /// </summary>
    private ObnoTra.Services.EditorColorScheme? _scheme;
    /// <summary>
    /// Created on the first tag hover and reused for every later one.
    /// </summary>
    private System.Windows.Controls.ToolTip? _tagTip;
    // Sessiz kapanış: kaydedilmemiş değişiklik sorusu sorulmaz
    public static bool SilentShutdown;

    public EditorWindow(string localPath, string remotePath, string siteName, bool readOnly,
                        Func<Task<bool>> saveAsync)
    {
        // Window text is set up before any field is assigned, so everything below can rely on the
        // named controls existing.
        InitializeComponent(); ObnoTra.Services.L10n.Apply(this);
        _localPath = localPath;
        _saveAsync = saveAsync;
        _fileName = Path.GetFileName(remotePath);

        PathText.Text = siteName + ":" + remotePath;

        var cfg = App.Settings;
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.ConvertTabsToSpaces = cfg.EditorTabsToSpaces;
        // Settings are clamped so bad values stay usable: a tab size of 0 becomes 1 and a font
        // size of 40 becomes 32.
        Editor.Options.IndentationSize = Math.Clamp(cfg.EditorTabSize, 1, 16);
        Editor.Options.HighlightCurrentLine = cfg.EditorHighlightLine;
        Editor.Options.ShowTabs = false;
        Editor.ShowLineNumbers = cfg.EditorShowLineNumbers;
        Editor.WordWrap = cfg.EditorWordWrap;
        WrapBtn.IsChecked = cfg.EditorWordWrap;
        Editor.FontSize = Math.Clamp(cfg.EditorFontSize, 8, 32);
        if (!string.IsNullOrWhiteSpace(cfg.EditorFontFamily))
            Editor.FontFamily = new System.Windows.Media.FontFamily(cfg.EditorFontFamily + ", Cascadia Mono, Consolas");
        if (cfg.EditorMaximized) WindowState = WindowState.Maximized;
        if (cfg.EditorTagTooltips) WireTagTooltips();

        Editor.IsReadOnly = readOnly;
        SaveBtn.IsEnabled = !readOnly;

        // The search panel is installed before the file is loaded; the encoding label reads
        // whatever encoding the load set.
        SearchPanel.Install(Editor);
        Editor.Load(localPath);
        EncText.Text = Editor.Encoding.WebName.ToUpperInvariant();

        foreach (var def in HighlightingManager.Instance.HighlightingDefinitions.OrderBy(h => h.Name))
            SyntaxBox.Items.Add(def.Name);
        // Plain text is inserted at index 0 after the sorted definitions, so it stays first in the
        // list.
        SyntaxBox.Items.Insert(0, L10n.T("Düz metin"));
        var detected = HighlightingManager.Instance.GetDefinitionByExtension(Path.GetExtension(_fileName));
        // When no definition matches the extension, the lookup yields null and plain text is
        // selected.
        SyntaxBox.SelectedItem = detected?.Name ?? L10n.T("Düz metin");

        // Every change increments the counter, but the title is only refreshed on the
        // clean-to-dirty transition.
        Editor.TextChanged += (_, _) => { _editVersion++; if (!_dirty) { _dirty = true; UpdateTitle(); } };
        Editor.TextArea.Caret.PositionChanged += (_, _) =>
            PosText.Text = string.Format(L10n.T("Satır {0}, Sütun {1}"),
                Editor.TextArea.Caret.Line, Editor.TextArea.Caret.Column);
        UpdateTitle();
        ApplyThemeColors();
        // Re-applies the colors whenever the app theme changes; the subscription is dropped when
        // the window closes.
        Themes.WhenApplied(this, w => w.ApplyThemeColors());
        Closed += (_, _) => Themes.StopApplied(this);

        Closing += OnClosing;
        Loaded += (_, _) => Editor.Focus();
    }

    // Arkaplan ve yazı rengi seçili editör renk şemasından gelir;
    // Otomatik seçiliyse uygulamanın/Windows'un koyu-açık temasına göre belirlenir
    internal void ApplyThemeColors()
    {
        var c = App.Settings;
        // Clearing these values first lets a scheme without a color fall back to the default
        // brushes on a light theme, instead of keeping the previous scheme's brush.
        Editor.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        Editor.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        Editor.TextArea.ClearValue(ICSharpCode.AvalonEdit.Editing.TextArea.SelectionForegroundProperty);
        var dark = Application.Current.ThemeMode == ThemeMode.Dark
                   || (Application.Current.ThemeMode == ThemeMode.System && IsSystemDark());
        // Any value other than the four named schemes is treated as automatic and follows the dark
        // flag computed above.
        var scheme = c.EditorColorScheme switch
        {
            "Light" => Services.EditorColorScheme.Light(),
            "Dark" => Services.EditorColorScheme.Dark(),
            "Monokai" => Services.EditorColorScheme.Monokai(),
            "Custom" => c.EditorCustomColors,
            _ => dark ? Services.EditorColorScheme.Dark() : Services.EditorColorScheme.Light()
        };
        _scheme = scheme;                     // sözdizimi vurgulama renkleri de şemadan alınır
        if (TryColor(scheme.Background, out var bgc))
            Editor.Background = new System.Windows.Media.SolidColorBrush(bgc);
        else if (dark)
            Editor.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
        if (TryColor(scheme.Foreground, out var fgc))
            Editor.Foreground = new System.Windows.Media.SolidColorBrush(fgc);
        else if (dark)
            Editor.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD4, 0xD4, 0xD4));
        // Satır numarası rengi arkaplanın koyuluğuna göre
        var eff = (Editor.Background as System.Windows.Media.SolidColorBrush)?.Color;
        // A background that is not a solid color leaves eff null, which gives false. Example:
        // #1E1E1E sums to 90, below 300, so numbers use 0x85; white sums to 765 and uses 0x99.
        var darkText = eff is { R: var r, G: var g, B: var b } && r + g + b < 300;
        Editor.LineNumbersForeground = new System.Windows.Media.SolidColorBrush(
            darkText ? System.Windows.Media.Color.FromRgb(0x85, 0x85, 0x85) : System.Windows.Media.Color.FromRgb(0x99, 0x99, 0x99));
        // Seçim fırçası: yarı saydam mavi
        Editor.TextArea.SelectionBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x60, 0x26, 0x4F, 0x78));
        // Yüksek kontrast temada, açıkça bir şema seçilmemişse sistem renkleri kullanılır
        bool darkInk = Services.Themes.HighContrastApplied
                       && c.EditorColorScheme is not ("Light" or "Dark" or "Monokai" or "Custom");
        if (darkInk)
        {
            var ink = Services.Themes.HighContrastInk;
            Editor.Background = ink.WindowBrush;
            Editor.Foreground = ink.WindowTextBrush;
            Editor.LineNumbersForeground = ink.WindowTextBrush;
            Editor.TextArea.SelectionBrush = ink.HighlightBrush;
            Editor.TextArea.SelectionForeground = ink.HighlightTextBrush;
        }
        // Runs last, so highlighting always follows the scheme stored above, whichever branch set
        // the brushes.
        ApplySchemeToHighlighting();
    }

    /// <summary>
    /// Accepts anything WPF's ColorConverter parses after trimming, such as "#RRGGBB" or a named
    /// color; empty or unparsable text returns false with the default color.
    /// </summary>
    private static bool TryColor(string hex, out System.Windows.Media.Color c)
    {
        c = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        try { c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex.Trim()); return true; }
        catch { return false; }
    }

    // Vurgulama renklerinin orijinal ön plan fırçaları; her şema uygulamasından önce geri yüklenir
    private static readonly Dictionary<HighlightingColor, HighlightingBrush> _origForeground = new();

    /// <summary>Şemadaki renkleri vurgulama renklerine uygular; şemada rengi olmayanlar orijinaline döner.</summary>
    internal static void ApplyColors(IEnumerable<HighlightingColor> colors,
        Func<string, string?> colorFor, Dictionary<HighlightingColor, HighlightingBrush> orig)
    {
        // The first time a color is seen its brush is stored as the original; on later calls that
        // original is restored before the scheme is consulted.
        foreach (var col in colors)
        {
            if (!orig.TryGetValue(col, out var first)) orig[col] = first = col.Foreground;
            else col.Foreground = first;          // geri yükle: şemada renk yoksa varsayılan kalır
            var hex = colorFor(col.Name);
            // Only a non-null, parsable scheme color replaces the brush, so colors the scheme
            // lacks stay at their original.
            if (hex != null && TryColor(hex, out var c))
                col.Foreground = new SimpleHighlightingBrush(c);
        }
    }

    /// <summary>HTML etiketinin üzerinde beklenince kısa açıklama baloncuğu gösterir.</summary>
    private void WireTagTooltips()
    {
        Editor.MouseHover += (_, e) =>
        {
            // Null when the mouse is not over text, for example past the end of the document.
            var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor));
            if (pos == null) return;
            var doc = Editor.Document;
            var line = doc.GetLineByNumber(pos.Value.Line);
            var text = doc.GetText(line.Offset, line.Length);
            // Editor columns are 1-based, so this converts to a 0-based index clamped to the
            // line's last character; an empty line gives -1 and is skipped.
            int col = Math.Min(pos.Value.Column - 1, text.Length - 1);
            if (col < 0) return;
            // Searches backwards from the hovered character for the nearest '<' on the same line.
            int lt = text.LastIndexOf('<', col);
            if (lt < 0) return;
            int end = lt + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '!' || text[end] == '/')) end++;
            if (col >= end) return;                    // imleç etiket adının üzerinde değil
            var info = Services.HtmlTagHelp.Describe(text.Substring(lt + 1, end - (lt + 1)));
            // Names the help lookup does not describe show no tooltip.
            if (info == null) return;
            _tagTip ??= new System.Windows.Controls.ToolTip
            {
                PlacementTarget = Editor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };
            _tagTip.Content = info;
            _tagTip.IsOpen = true;
            // Marks the hover as handled once the tooltip is open.
            e.Handled = true;
        };
        Editor.MouseHoverStopped += (_, _) => { if (_tagTip != null) _tagTip.IsOpen = false; };
    }

    private void Snippet_Click(object s, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so files added to the snippet folder appear without
        // a restart.
        var menu = new System.Windows.Controls.ContextMenu();
        var items = Services.Snippets.List(App.Settings);
        if (items.Count == 0)
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = L10n.T("(klasör boş)"), IsEnabled = false });
        foreach (var (name, file) in items)
        {
            var item = new System.Windows.Controls.MenuItem { Header = name };
            item.Click += (_, _) =>
            {
                // The snippet file's text is inserted at the caret; a read failure is reported in
                // the status line instead of being thrown.
                try { Editor.Document.Insert(Editor.CaretOffset, File.ReadAllText(file)); }
                catch (Exception ex) { StateText.Text = L10n.T("Parçacık okunamadı: ") + Services.Remote.SessionSecretMask.UserMessage(ex); }
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        var open = new System.Windows.Controls.MenuItem { Header = L10n.T("Klasörü aç…") };
        // Failures to start the folder browser are swallowed.
        open.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Services.AppPaths.ExplorerExe, Services.Snippets.Dir(App.Settings)) { UseShellExecute = true }); } catch { } };
        menu.Items.Add(open);
        menu.PlacementTarget = SnippetBtn;
        menu.IsOpen = true;
    }

    /// <summary>Önizleme dosyasının yolu: yerel kopyanın yanında, .html uzantılı.</summary>
    internal static string BuildPreviewPath(string localPath, string fileName)
    {
        // A path with no directory part falls back to the temp folder.
        var preview = Path.Combine(Path.GetDirectoryName(localPath) ?? Path.GetTempPath(),
            "onizleme-" + Services.EditorService.SafeLocalName(fileName));
        // Appends .html unless the name already ends in .html or .htm, case-insensitively.
        if (!preview.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            && !preview.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)) preview += ".html";
        return preview;
    }

    // Editördeki metni yerel önizleme dosyasına yazıp varsayılan tarayıcıda açar (sunucuya yüklemez)
    private void Browser_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var preview = BuildPreviewPath(_localPath, _fileName);
            // Writes the sandboxed editor text with the editor's encoding; the local copy and the
            // server are left untouched.
            File.WriteAllText(preview, Services.HtmlPreview.Sandbox(Editor.Text), Editor.Encoding);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(preview) { UseShellExecute = true });
            StateText.Text = L10n.T("Tarayıcıda açıldı (yerel kopya; sunucuya yüklenmedi).");
        }
        catch (Exception ex) { StateText.Text = L10n.T("Tarayıcıda açılamadı: ") + Services.Remote.SessionSecretMask.UserMessage(ex); }
    }

    private static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when the value exists as an int and equals 0; a missing key, a missing
            // value or a read error counts as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    private void UpdateTitle()
    {
        // An asterisk prefix marks unsaved changes.
        Title = (_dirty ? "* " : "") + _fileName + " — obnoTra";
        StateText.Text = _dirty ? L10n.T("Değişiklikler kaydedilmedi") : "";
    }

    private async Task<bool> SaveAsync()
    {
        // Returns before touching the button when the file is read-only, so that button is never
        // re-enabled by the finally block.
        if (Editor.IsReadOnly || _saving) return false;
        _saving = true;
        SaveBtn.IsEnabled = false;
        StateText.Text = L10n.T("Sunucuya yükleniyor...");
        try
        {
            // 1) Yerel kopyayı kaydet — sunucuya bu dosya gönderilir
            try { Editor.Save(_localPath); }
            catch (Exception ex)
            {
                StateText.Text = L10n.T("Yerel kopyaya yazılamadı");
                GalnozoMessage.Show(this,
                    string.Format(L10n.T("Geçici kopyaya yazılamadı, sunucuya gönderilmedi:\n{0}\n\n{1}"), _localPath, Services.Remote.SessionSecretMask.UserMessage(ex)),
                    L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // gönderim sırasında yapılan düzenlemeler "kaydedildi" sayılmaz
            int verAtSave = _editVersion;
            bool ok = await _saveAsync();
            if (ok)
            {
                // The window is marked clean only when no edit happened during the upload;
                // otherwise it stays dirty and the status says so.
                if (_editVersion == verAtSave)
                {
                    _dirty = false;
                    StateText.Text = string.Format(Services.DateFmt.Provider, L10n.T("Kaydedildi {0:HH:mm:ss}"), DateTime.Now);
                }
                else
                    StateText.Text = L10n.T("Kaydedildi; ama sonrasında yeni değişiklik var");
                UpdateTitle();
            }
            else
                StateText.Text = L10n.T("Yükleme başarısız");
            return ok;
        }
        finally
        {
            // Runs after success, failure or an exception thrown by the delegate, so a later save
            // is never blocked.
            _saving = false;
            SaveBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only the local write is caught inside SaveAsync; a failure thrown by the upload delegate
    /// is shown here and counts as not saved.
    /// </summary>
    private async Task<bool> TrySaveAsync()
    {
        try { return await SaveAsync(); }
        catch (Exception ex) { StateText.Text = L10n.T("Kaydedilemedi"); GalnozoMessage.Show(this, Services.Remote.SessionSecretMask.UserMessage(ex), L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }

    private async void Save_Click(object s, RoutedEventArgs e) => await TrySaveAsync();
    private async void Save_Executed(object s, ExecutedRoutedEventArgs e) => await TrySaveAsync();
    /// <summary>
    /// Closes only after a successful save; edits made during that save keep the window dirty, so
    /// the close prompt appears again.
    /// </summary>
    private async void SaveClose_Click(object s, RoutedEventArgs e) { if (await TrySaveAsync()) Close(); }
    private void Close_Executed(object s, ExecutedRoutedEventArgs e) => Close();

    private void Find_Click(object s, RoutedEventArgs e) => ApplicationCommands.Find.Execute(null, Editor.TextArea);

    // Satıra git: satır numarası sorulur, imleç o satırın başına taşınır
    private void Goto_Click(object s, RoutedEventArgs e) => Goto_Executed(s, null);
    /// <summary>
    /// e may be null when reached from the button; it is not used.
    /// </summary>
    private void Goto_Executed(object s, ExecutedRoutedEventArgs? e)
    {
        if (int.TryParse(InputDialog.Ask(this, L10n.T("Satıra git"),
                string.Format(L10n.T("Satır numarası (1–{0}):"), Editor.LineCount),
                Editor.TextArea.Caret.Line.ToString()), out int n)
            && n >= 1 && n <= Editor.LineCount)
        {
            Editor.TextArea.Caret.Line = n;
            Editor.TextArea.Caret.Column = 1;
            Editor.ScrollToLine(n);
            Editor.Focus();
        }
    }

    private void Wrap_Click(object s, RoutedEventArgs e)
        => Editor.WordWrap = WrapBtn.IsChecked == true;

    private void Syntax_Changed(object s, RoutedEventArgs e)
    {
        var name = SyntaxBox.SelectedItem as string;
        // The plain-text entry, or no selection, removes highlighting altogether.
        Editor.SyntaxHighlighting = name == null || name == L10n.T("Düz metin")
            ? null
            : HighlightingManager.Instance.GetDefinition(name);
        // Şema renkleri yeni seçilen vurgulama diline de uygulanır
        ApplySchemeToHighlighting();
    }

    /// <summary>Şema renklerini geçerli vurgulama tanımına uygular.</summary>
    private void ApplySchemeToHighlighting()
    {
        var def = Editor.SyntaxHighlighting;
        // Plain text, or no scheme chosen yet, leaves nothing to recolor.
        if (def == null || _scheme == null) return;
        ApplyColors(def.NamedHighlightingColors, _scheme.ColorFor, _origForeground);
        Editor.TextArea.TextView.Redraw();        // renk değişikliği görünsün diye yeniden çiz
    }

    /// <summary>
    /// The handler returns to WPF at the first await, so the cancel decision must be made before
    /// that point.
    /// </summary>
    private async void OnClosing(object? s, CancelEventArgs e)
    {
        // Reset on every close attempt, so the value only reflects the latest one.
        CloseCancelled = false;
        // Static flag: when set, every editor window closes without asking.
        if (SilentShutdown) return;                // sessiz kapanışta soru sorulmaz
        if (!_dirty) return;
        var r = GalnozoMessage.Show(this,
            string.Format(L10n.T("{0} değişti. Sunucuya kaydedilsin mi?"), _fileName),
            "obnoTra", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) { e.Cancel = true; CloseCancelled = true; return; }
        if (r == MessageBoxResult.Yes)
        {
            // Closing is cancelled before the save is awaited; the handler closes the window again
            // itself once the save finishes.
            e.Cancel = true;           // önce sunucuya kaydet, sonra kapat
            // TrySaveAsync reports a failure of the upload delegate, so this async void handler
            // cannot take the process down.
            bool saved = await TrySaveAsync();
            // Kaydetme sırasında yeni değişiklik yapıldıysa pencere açık kalır
            if (saved && !_dirty && !IsClosingNow) { IsClosingNow = true; try { Close(); } catch { } }
        }
    }

    public bool IsDirty => _dirty;
    public bool CloseCancelled { get; private set; }
    private bool IsClosingNow { get; set; }
}
