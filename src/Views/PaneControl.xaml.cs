using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class PaneControl : UserControl
{
    public static readonly DependencyProperty PathLabelProperty =
        DependencyProperty.Register(nameof(PathLabel), typeof(string), typeof(PaneControl), new PropertyMetadata(""));

    public static readonly DependencyProperty FrameLabelProperty =
        DependencyProperty.Register(nameof(FrameLabel), typeof(string), typeof(PaneControl), new PropertyMetadata(""));

    private bool _chipName;

    public string Title
    {
        get => TitleText.Text;
        set { TitleText.Text = value; TitleChip.ToolTip = value; }
    }

    /// <summary>
    /// False: the large Local/Remote word title. True: the connected site's
    /// label, since with a site it says what you are looking at better than a
    /// pane name does.
    /// </summary>
    public bool ChipShowsName { get => _chipName; set { _chipName = value; StretchNameColumn(); } }

    /// <summary>Full path text; setting it also updates the label and the shortened view.</summary>
    public string PathText
    {
        get => PathBox.Text;
        set => ShowPath(value);
    }

    /// <summary>Path, plus the overflow check.</summary>
    private void ShowPath(string path)
    {
        PathBox.Text = path;
        PathLabel = path;
        PathToEnd();
    }

    /// <summary>Bound to the screen reader landmark — stays the full path.</summary>
    public string PathLabel { get => (string)GetValue(PathLabelProperty); private set => SetValue(PathLabelProperty, value); }

    public string FrameLabel { get => (string)GetValue(FrameLabelProperty); set => SetValue(FrameLabelProperty, value); }

    /// <summary>The pane's additional function keys, as the status bar needs them — single
    /// definition in Services/Shortcuts so the table, the chips, and any future binding
    /// can't drift when a key is remapped.</summary>
    public static IReadOnlyList<Key> FunctionKeys => Shortcuts.PaneFunctionKeys();

    /// <summary>Whether keyboard focus is inside the file list.</summary>
    public bool ListHasKeyboardFocus => List.IsKeyboardFocusWithin;

    /// <summary>Run the pane action bound to this key, if any — the MainWindow
    /// preview handler uses this so the table, tooltips, and status hints share
    /// one default set.</summary>
    public bool RunFunctionKey(Key key)
    {
        var action = Shortcuts.PaneActionFor(key, ModifierKeys.None);
        return action is not null && RunPaneAction(action);
    }

    /// <summary>
    /// An unknown action id returns false, so the caller leaves the key unhandled.
    /// </summary>
    public bool RunPaneAction(string id) => id switch
    {
        "Rename" => Fire(RenameRequested),
        "Refresh" => Fire(RefreshRequested),
        "Transfer" => Fire(TransferRequested),
        "Delete" => Fire(DeleteRequested),
        "NewFolder" => Fire(NewFolderRequested),
        "View" => Fire(ViewRequested),
        "Edit" => Fire(EditRequested),
        "CompressUpload" => CompressUploadRequested is not null && Fire(CompressUploadRequested),
        _ => false,
    };

    /// <summary>
    /// Returns true even with no subscriber, so a mapped key is consumed whether or not anything
    /// listens.
    /// </summary>
    private static bool Fire(Action? handler)
    {
        handler?.Invoke();
        return true;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Before initialization the named parts may not be set yet, so chrome changes are ignored
        // until then.
        if (e.Property == HisarChrome.ChromeProperty && IsInitialized)
        {
            ApplyHeaderChrome();
            UpdateTitleChip();
            UpdateEmptyFolder();
            // Reapplies the overlay for its current state; if it is visible, the stage list is
            // cleared.
            ApplyBusyChrome(Overlay.Visibility == Visibility.Visible);
        }
    }

    /// <summary>Themed header row style for the Terminal and Arsiv chromes; the
    /// default header style otherwise.</summary>
    private void ApplyHeaderChrome()
    {
        if (List?.View is not GridView grid) return;
        var chrome = HisarChrome.GetChrome(this);
        var key = chrome == "Terminal" ? "HisarHeaderTerminal"
            : chrome == "Arsiv" ? "HisarHeaderArsiv" : null;
        var style = key is not null ? TryFindResource(key) as Style : null;
        // ClearValue rather than null, so the default header style comes back for the other
        // chromes.
        if (style is not null) grid.ColumnHeaderContainerStyle = style;
        else grid.ClearValue(GridView.ColumnHeaderContainerStyleProperty);
    }

    /// <summary>A path box can only show what fits. Long paths are shortened from the
    /// start so the end (current folder) stays readable; the full path stays in the
    /// box text and the tooltip.</summary>
    private void PathToEnd()
    {
        // While the box has focus, the overlay would hide the text being edited, so it stays
        // collapsed until focus leaves.
        if (PathBox.IsKeyboardFocusWithin)
        {
            // Being edited: show the real text, no overlay.
            PathShort.Visibility = Visibility.Collapsed;
            return;
        }
        // Moving the caret to the end and scrolling fully right makes the box itself show the tail
        // even when the overlay is not used.
        PathBox.CaretIndex = PathBox.Text.Length;
        PathBox.ScrollToHorizontalOffset(double.MaxValue);
        UpdatePathShort();
    }

    /// <summary>Shows the path's tail behind an ellipsis when the full path does not
    /// fit; the full path goes to the tooltip.</summary>
    private void UpdatePathShort()
    {
        var path = PathBox.Text;
        PathBox.ToolTip = null;
        // 26 px are taken from the box width before measuring. At 20 px or less of remaining room
        // no shortened view is attempted.
        const double padding = 2 + 20 + 4; // left + caret frame actual width + label side margin
        double avail = PathBox.ActualWidth - padding;
        if (string.IsNullOrEmpty(path) || avail <= 20) { PathShort.Visibility = Visibility.Collapsed; return; }

        var tf = new Typeface(PathBox.FontFamily, PathBox.FontStyle, PathBox.FontWeight, PathBox.FontStretch);
        double dpi = VisualTreeHelper.GetDpi(PathBox).PixelsPerDip;
        double Width(string t) => new FormattedText(t, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, PathBox.FontSize, Brushes.Black, dpi).WidthIncludingTrailingWhitespace;

        if (Width(path) <= avail) { PathShort.Visibility = Visibility.Collapsed; return; }

        // Binary search for the longest tail that fits after the ellipsis. The full path is
        // already known not to fit, so hi starts one below its length. lo never drops below 1, so
        // at least "…" plus one character is shown even when that overflows. mid rounds up so that
        // setting lo = mid always makes progress. Example: a 60-character path where only 24
        // trailing characters fit ends with lo = 24.
        int lo = 1, hi = path.Length - 1;
        while (lo < hi)
        {
            // Longest tail that fits after the ellipsis.
            int mid = (lo + hi + 1) / 2;
            if (Width("…" + path[^mid..]) <= avail) lo = mid;
            else hi = mid - 1;
        }
        PathShortText.Text = "…" + path[^lo..];
        PathBox.ToolTip = path;
        PathShortText.FontFamily = PathBox.FontFamily;
        PathShortText.FontSize = PathBox.FontSize;
        PathShort.Visibility = Visibility.Visible;
    }

    public bool IsRemote
    {
        get => _isRemote;
        set
        {
            _isRemote = value;
            ApplyColumns();
            AdvancedFilterBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Services.Icons.Bind(TitleIcon, value ? "\uE753" : "\uE770");
        }
    }
    private bool _isRemote;

    public event Action<string>? NavigateRequested;
    public event Action? RefreshRequested;
    public event Action? UpRequested;
    public event Action? BackRequested;
    public event Action? ForwardRequested;
    public event Action? SwitchPaneRequested;
    public event Action? HomeRequested;
    public event Action? NewFolderRequested;
    public event Action<FileRow>? ItemActivated;
    public event Action? DeleteRequested;
    public event Action? RenameRequested;
    public event Action? CutRequested;
    public event Action? PasteRequested;
    public event Action? TransferRequested;
    public event Action? ViewRequested;
    public event Action? EditRequested;
    public event Action? CompressUploadRequested;
    /// <summary>A drop onto the pane itself; the window decides whether it means
    /// import (from the local pane) or compress (from the remote one).</summary>
    public event Action<DragEventArgs>? DropReceived;
    public event Action? SelectionChanged;
    public RangeObservableCollection<FileRow> Rows { get; } = new();

    // Custom sort state. "SortKey" sorts by the user's chosen criterion; the header
    // handler maps a clicked column to its token rather than reading the display name.
    private string _sortColumn = "SortKey";
    /// <summary>
    /// Default column order until ApplyColumns reads the settings.
    /// </summary>
    private PaneColumnLayout _layout = new() { Visible = [.. PaneColumns.DefaultOrder] };

    private readonly ObservableCollection<FrameworkElement> _stages = new();

    public PaneControl()
    {
        InitializeComponent();
        L10n.Apply(this);
        // The hint is appended only when the authored tooltip is a plain string. ApplyFilter later
        // captures this combined text as the tooltip to restore.
        if (FilterBox.ToolTip is string tip)
            FilterBox.ToolTip = tip + "\n\n" + L10n.T("Joker maskeler aynı görünen Unicode ad biçimlerini (NFC/NFD) eşdeğer sayar. re: ifadeleri ise dosya adının özgün karakter dizisine uygulanır; aynı görünen adlar eşleşmeyebilir. Hassas dosyaları dışlarken mümkünse joker kullanın; regex gerekiyorsa iki biçimi de açıkça kapsayın (ör. re:^M(?:\\u00fc|u\\u0308)ller$) ve gerçek dosya adıyla Dene bölümünde kontrol edin.");
        List.ItemsSource = Rows;
        PathBox.SizeChanged += (_, _) => PathToEnd();
        PathBox.LostKeyboardFocus += (_, _) => PathToEnd();
        PathBox.GotKeyboardFocus += (_, _) => PathShort.Visibility = Visibility.Collapsed;
        // Sets the comparer up front so the first listing is already sorted.
        ApplySort();
        DragOver += (_, e) =>
        {
            e.Effects = CanAcceptDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
            // Always handled, so parent elements do not offer their own drop effect over the pane.
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (CanAcceptDrop(e)) DropReceived?.Invoke(e);
            e.Handled = true;
        };
        List.SizeChanged += (_, _) => StretchNameColumn();
        // Column resize ends on the header gripper thumb; the event bubbles up to the list.
        List.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler(HeaderThumb_DragCompleted));
        // ApplyAppearance runs ApplyColumns, which builds the column map before any listing
        // arrives.
        ApplyAppearance();
        ApplyHeaderChrome();
    }

    public void SetRows(IEnumerable<FileRow> rows, string path, string? cacheNote = null)
    {
        CacheNote = cacheNote;
        // An incoming list is used as is; any other sequence is enumerated exactly once into an
        // array.
        Rows.ReplaceAll(rows as IList<FileRow> ?? [.. rows]);
        ShowPath(path);
        // Hidden before UpdateEmptyFolder, which reads this visibility. RecountRows must run
        // before both status and empty-folder updates, since they read the counts.
        EmptyPanel.Visibility = Visibility.Collapsed;
        RecountRows();
        UpdateStatus();
        UpdateEmptyFolder();
        if (Rows.Count > 0) List.ScrollIntoView(Rows[0]);
    }

    public void SetDisconnected(string message = "Bağlı değil")
    {
        Rows.Clear();
        PathBox.Text = "";
        PathLabel = "";
        PathShort.Visibility = Visibility.Collapsed;
        PathBox.ToolTip = null;
        EmptyText.Text = L10n.T(message);
        EmptyActions.Visibility = IsRemote ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Visible;
        StatusText.Text = "";
        CacheNote = null;
        // Counts are reset so the status line and the empty-folder marker do not reuse the
        // previous folder's numbers.
        _dirCount = _fileCount = 0;
        UpdateEmptyFolder();
    }

    /// <summary>Empty-folder marker for the themed chromes: shown only when the
    /// listing holds nothing but the parent row and no disconnected notice is up.</summary>
    private void UpdateEmptyFolder()
    {
        // Rows present but no folders or files means the listing holds only the parent row.
        bool show = !HisarChrome.IsStandard(HisarChrome.GetChrome(this))
            && EmptyPanel.Visibility != Visibility.Visible
            && Rows.Count > 0 && _dirCount == 0 && _fileCount == 0;
        EmptyFolderPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetBusy(bool busy, string text = "Yükleniyor...")
    {
        Overlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // OverlayText must be set before ApplyBusyChrome, which copies it into the themed title.
        OverlayText.Text = L10n.T(text);
        ApplyBusyChrome(busy);
        // The disconnected notice is hidden and made unclickable while the overlay is up.
        EmptyPanel.Opacity = busy ? 0 : 1;
        EmptyPanel.IsHitTestVisible = !busy;
    }

    /// <summary>Standard chrome: the plain overlay. Themed chromes: a near-opaque card
    /// with a title, a rule and a short list of stages.</summary>
    private void ApplyBusyChrome(bool busy)
    {
        var chrome = HisarChrome.GetChrome(this);
        bool themed = !HisarChrome.IsStandard(chrome);
        OverlayStandard.Visibility = themed ? Visibility.Collapsed : Visibility.Visible;
        OverlayHisar.Visibility = themed ? Visibility.Visible : Visibility.Collapsed;
        if (!themed)
        {
            Overlay.SetResourceReference(Border.BackgroundProperty, "OverlayBrush");
            return;
        }
        var baseColor = TryFindResource("CardBackgroundFillColorDefaultBrush") is SolidColorBrush card ? card.Color : Colors.Black;
        // Alpha 245 of 255, about 96% opaque. Frozen because it is never changed afterwards.
        var background = new SolidColorBrush(Color.FromArgb(245, baseColor.R, baseColor.G, baseColor.B));
        background.Freeze();
        Overlay.Background = background;
        // Leaving the busy state keeps the old stages; they are cleared only when a busy state is
        // applied.
        if (!busy) return;

        OverlayStages.ItemsSource = _stages;
        _stages.Clear();
        bool terminal = chrome == "Terminal";
        OverlayTitle.Text = terminal ? "> " + OverlayText.Text : OverlayText.Text;
        OverlayTitle.FontFamily = (FontFamily)FindResource(terminal ? "MonoFont" : "UiFont");
        OverlayTitle.SetResourceReference(TextBlock.ForegroundProperty, terminal ? "BrandBlue" : "TextFillColorPrimaryBrush");
        // Animates only when client-area animation is enabled; otherwise a static full bar is
        // shown.
        OverlayRule.IsIndeterminate = SystemParameters.ClientAreaAnimation;
        OverlayRule.Value = OverlayRule.Maximum;
    }

    /// <summary>Adds a stage line to the themed busy overlay; the previous stage is
    /// marked done unless it was a problem. At most four lines are kept.</summary>
    public void AddBusyStage(string text, bool problem = false)
    {
        // Stages exist only on the visible themed overlay; elsewhere the call does nothing.
        if (Overlay.Visibility != Visibility.Visible || OverlayHisar.Visibility != Visibility.Visible
            || string.IsNullOrWhiteSpace(text)) return;
        bool terminal = HisarChrome.GetChrome(this) == "Terminal";
        // Only the first line is kept, e.g. "  Bağlanıyor\nayrıntı" becomes "Bağlanıyor".
        text = text.Trim().Split('\n')[0].Trim();
        // A stage tagged as a problem keeps its "!" mark and is never turned into done.
        if (_stages.Count > 0 && _stages[^1] is DockPanel last && (last.Tag as string) != "problem")
            SetStageDone(last, terminal);

        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1), LastChildFill = true, Tag = problem ? "problem" : null };
        var mark = new TextBlock { MinWidth = terminal ? 44 : 18, Margin = new Thickness(0, 0, 6, 0), Text = problem ? "!" : "…" };
        mark.SetResourceReference(TextBlock.ForegroundProperty, problem ? "WarningBrush" : "InfoBrush");
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        var label = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetResourceReference(TextBlock.ForegroundProperty, problem ? "WarningBrush" : "TextFillColorPrimaryBrush");
        // Terminal cursor suffix; SetStageDone strips exactly these two characters.
        if (terminal && !problem) label.Text += " ▌";
        row.Children.Add(label);
        _stages.Add(row);
        while (_stages.Count > 4) _stages.RemoveAt(0);
    }

    private static void SetStageDone(DockPanel row, bool terminal)
    {
        if (row.Children[0] is TextBlock mark)
        {
            mark.Text = terminal ? L10n.T("tamam") : "✓";
            mark.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
        }
        if (terminal && row.Children[1] is TextBlock label && label.Text.EndsWith(" ▌"))
            label.Text = label.Text[..^2];
    }

    private bool _applyingColumns;
    private Dictionary<string, GridViewColumn>? _colById;
    private Dictionary<GridViewColumn, string>? _idByCol;

    /// <summary>Column → token map, built once. Done at startup, not with the first
    /// listing — a header drag after an early Refresh would otherwise miss the early
    /// return and be silently dropped.</summary>
    private void InitColumnMap()
    {
        // Built once; later calls reuse the same maps.
        if (_colById is not null) return;
        _colById = new Dictionary<string, GridViewColumn>
        {
            ["Name"] = ColName, ["Size"] = ColSize, ["Type"] = ColType, ["Modified"] = ColModified,
            ["Permissions"] = ColPermissions, ["Owner"] = ColOwner, ["Group"] = ColGroup,
        };
        // Reverse lookup. Each column object appears once, so the inversion cannot collide.
        _idByCol = _colById.ToDictionary(kv => kv.Value, kv => kv.Key);
        // Header drag reorder: persist on Move.
        if (List.View is GridView gv && gv.Columns is INotifyCollectionChanged coll)
            coll.CollectionChanged += (_, e) => { if (!_applyingColumns && e.Action == NotifyCollectionChangedAction.Move) PersistLayout(); };
    }

    /// <summary>Visible column tokens in display order, for the settings dialog.</summary>
    internal IReadOnlyList<string> VisibleColumnIds =>
        List.View is GridView gv && _idByCol is not null
            ? [.. gv.Columns.Select(c => _idByCol[c])] : Array.Empty<string>();

    /// <summary>Visible columns in the saved order; widths are set by the stretch
    /// pass, with Name stretched to the available width.</summary>
    public void ApplyColumns()
    {
        if (List?.View is not GridView gv) return;
        InitColumnMap();
        // The layout is re-read from settings on every call, so saved widths and order win over
        // in-memory state.
        _layout = PaneColumns.Effective(App.Settings, _isRemote);
        _applyingColumns = true;
        try
        {
            gv.Columns.Clear();
            foreach (var id in _layout.Visible)
            {
                // Every id in the layout must be one of the seven tokens above, or this lookup
                // throws.
                var col = _colById![id];
                col.Header = L10n.T(PaneColumns.Find(id).Header);
                gv.Columns.Add(col); // Width is restored by the stretch below
            }
        }
        finally { _applyingColumns = false; }
        StretchNameColumn();
    }

    /// <summary>Saves this pane's current column order and widths to the settings.</summary>
    private void PersistLayout()
    {
        if (List.View is not GridView gv || _idByCol is null) return;
        var layout = new PaneColumnLayout
        {
            Visible = [.. gv.Columns.Select(c => _idByCol[c])],
            Widths = new Dictionary<string, double>(_layout.Widths),
        };
        // Running the new layout through Effective via a throwaway Settings keeps _layout shaped
        // as it would be after a reload, without touching App.Settings first.
        _layout = PaneColumns.Effective(
            new Settings { LocalColumns = _isRemote ? null : layout, RemoteColumns = _isRemote ? layout : null }, _isRemote);
        var own = PaneColumns.ForStorage(layout, _isRemote);
        if (_isRemote) App.Settings.RemoteColumns = own; else App.Settings.LocalColumns = own;
        // A failed save is ignored; the layout still applies for this session.
        try { App.Settings.Save(); } catch { }
    }

    private void HeaderThumb_DragCompleted(object? sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (_idByCol is null || e.OriginalSource is not DependencyObject dep) return;
        var header = FindAncestor<GridViewColumnHeader>(dep);
        if (header?.Column is not { } col || !_idByCol.TryGetValue(col, out var id)) return;
        // Name is never stored because it is always stretched. Widths under 40 (a collapsed
        // column) are ignored so a 0 is never saved. The rest clamp to 40..600: 700 saves as 600,
        // and 39.6 passes the half-pixel tolerance and saves as 40.
        if (id != "Name" && col.ActualWidth >= 40 - .5) _layout.Widths[id] = Math.Clamp(col.ActualWidth, 40, 600);
        PersistLayout();
        // Persist runs before the stretch, because the stretch overwrites column widths.
        StretchNameColumn();
    }

    private bool _stretching;
    private const double NameMin = 120;

    /// <summary>Keep the table filling its width with Name as the stretchy column:
    /// fixed columns that fit take their widths, columns that don't fit are collapsed
    /// to zero width, and Name takes what is left, never less than its minimum.</summary>
    private void StretchNameColumn()
    {
        // Re-entrancy guard: setting column widths can trigger layout passes that lead back here.
        if (_stretching || List.View is not GridView gv || _idByCol is null || gv.Columns.Count == 0) return;
        // Room for the scrollbar and margins.
        double avail = List.ActualWidth - 46;
        if (avail <= 0) return;
        _stretching = true;
        try
        {
            // Fit returns the ids whose stored widths fit beside Name's minimum.
            var fixedFit = PaneColumns.Fit([.. gv.Columns.Select(c => _idByCol[c])],
                id => PaneColumns.WidthOf(_layout, id), avail, NameMin);
            foreach (var col in gv.Columns)
            {
                if (_idByCol[col] == "Name") continue;
                // A column that does not fit is set to width 0 rather than removed, so its order
                // and saved width survive.
                double w = fixedFit.Contains(_idByCol[col]) ? PaneColumns.WidthOf(_layout, _idByCol[col]) : 0;
                col.Width = w;
            }
            if (_colById!.TryGetValue("Name", out var name) && gv.Columns.Contains(name))
            {
                double room = avail - gv.Columns.Where(c => _idByCol[c] != "Name").Sum(c => c.Width);
                // Example: 600 available and 380 taken by fixed columns gives Name 220. With 520
                // taken, Name stays at 120 and the table overflows.
                name.Width = Math.Max(NameMin, room);
            }
        } finally { _stretching = false; }
        UpdateTitleChip();
    }

    /// <summary>Hides the title text on the terminal chrome, and on narrow panes
    /// unless the chip shows the site name.</summary>
    private void UpdateTitleChip()
    {
        // Before the first layout the width is 0, and the narrow check would be meaningless.
        if (ActualWidth <= 0) return;
        bool narrow = ActualWidth < 520;
        bool terminal = HisarChrome.GetChrome(this) == "Terminal";
        TitleText.Visibility = terminal || (narrow && !ChipShowsName) ? Visibility.Collapsed : Visibility.Visible;
        TitleText.MaxWidth = narrow ? 110 : 230;
        TitleChip.ToolTip = TitleText.Text; // full name stays reachable once the chip is clipped
    }

    private bool CanAcceptDrop(DragEventArgs e)
    {
        if (DragPayload.Has(e.Data))
        {
            var payload = DragPayload.From(e.Data);
            // Internal rows are accepted only from the other pane; a drop back onto the source
            // pane is refused.
            return payload is not null && payload.FromRemote != IsRemote;
        }
        // Shell file drops are accepted on either pane.
        return e.Data.GetDataPresent(DataFormats.FileDrop);
    }

    /// <summary>Selected rows, excluding the synthetic "[Üst dizin]" row.</summary>
    public IReadOnlyList<FileRow> SelectedRows => [.. List.SelectedItems.Cast<FileRow>().Where(r => !r.IsParent)];

    public FileRow? SelectedRow => List.SelectedItem as FileRow;

    /// <summary>Why the current listing is showing — set by MainWindow per load
    /// ("önce yerelden yüklendi · canlı kontrol sonuçta", "9 dk önce bu oturumda alındı").</summary>
    public string? CacheNote { get; private set; }

    public void SelectByName(string name)
    {
        // Exact, case-sensitive match; the first row with that name wins.
        var row = Rows.FirstOrDefault(x => x.Name == name);
        if (row is null) return;
        List.SelectedItem = row;
        List.ScrollIntoView(row);
        (List.ItemContainerGenerator.ContainerFromItem(row) as ListViewItem)?.Focus();
    }

    public void FocusList() => List.Focus();

    public void RequestUp() => UpRequested?.Invoke();

    /// <summary>Re-check filter predicates after a metadata refresh without selecting again.</summary>
    public void RefreshView() => CollectionViewSource.GetDefaultView(Rows).Refresh();

    /// <summary>Select rows matching a mask (ortak fileMask language). Returns
    /// the match count; 0 means nothing matched, including an invalid mask.</summary>
    public int SelectByMask(string mask)
    {
        var rx = WildcardToRegex(mask);
        // An invalid mask returns 0 and leaves the selection untouched. A valid mask with no match
        // clears it through SelectRows.
        if (rx is null) return 0;
        var matches = new List<FileRow>();
        foreach (var r in Rows)
        {
            if (r.IsParent) continue;
            bool hit;
            try { hit = rx.IsMatch(r.Name); }
            catch (RegexMatchTimeoutException) { hit = false; } // a pathological mask records no match
            if (hit) matches.Add(r);
        }
        return SelectRows(matches);
    }

    /// <summary>Select files whose comparison state is any of the given ones;
    /// folders are never selected.</summary>
    public int SelectByCompare(params CompareState[] states)
    {
        // No states means nothing matches, so the selection is cleared.
        var set = new HashSet<CompareState>(states);
        var matches = new List<FileRow>();
        foreach (var r in Rows)
            if (!r.IsParent && !r.IsDirectory && set.Contains(r.Compare)) matches.Add(r);
        return SelectRows(matches);
    }

    /// <summary>Non-public ListBox.SetSelectedItems: replaces the selection in one step.</summary>
    private static readonly System.Reflection.MethodInfo? SetSelectedItemsMethod =
        typeof(ListBox).GetMethod("SetSelectedItems", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    private int SelectRows(List<FileRow> sel)
    {
        // One-shot selection swap: clear-then-add raises a selection change per row,
        // which is slow on large folders. The fallback adds rows with the change
        // handler suspended and refreshes the status once.
        bool settled = false;
        // Invoke returns a boxed bool, or null when the method was not found; both false and null
        // take the fallback.
        try { settled = SetSelectedItemsMethod?.Invoke(List, [sel]) is true; }
        catch { settled = false; }
        if (!settled)
        {
            _bulkSelect = true;
            try
            {
                List.SelectedItems.Clear();
                foreach (var r in sel) List.SelectedItems.Add(r);
            }
            finally { _bulkSelect = false; }
            // Called once by hand with null arguments; the handler never reads them.
            List_SelectionChanged(List, null!);
        }
        if (sel.Count > 0)
        {
            List.ScrollIntoView(sel[0]);
            List.Focus();
        }
        return sel.Count;
    }

    public SiteFilter? SavedFilter
    {
        get => _savedFilter;
        // Assigning reapplies the filter immediately, with no debounce.
        set { _savedFilter = value; ApplyFilter(); }
    }
    private SiteFilter? _savedFilter;

    public event Action? AdvancedFilterRequested;
    internal void RequestAdvancedFilter() => AdvancedFilterRequested?.Invoke();
    private void AdvancedFilter_Click(object s, RoutedEventArgs e) => RequestAdvancedFilter();

    private void ToggleFilter_Click(object s, RoutedEventArgs e)
    {
        FilterRow.Visibility = FilterRow.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (FilterRow.Visibility == Visibility.Visible) FilterBox.Focus();
        else FilterBox.Text = "";
    }
    private void ClearFilter_Click(object s, RoutedEventArgs e) => FilterBox.Text = "";

    // Debounce: refiltering runs the predicate over the whole folder, which
    // froze the UI on folders with thousands of immediate children — now coalesced.
    private DispatcherTimer? _filterDebounce;
    private void Filter_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // One timer for the pane's lifetime. Removing the handler before adding it keeps exactly
        // one subscription.
        _filterDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _filterDebounce.Tick -= FilterTick;
        _filterDebounce.Tick += FilterTick;
        // Stop then Start restarts the countdown. Typing "abc" with 100 ms between keys applies
        // once, 180 ms after "c".
        _filterDebounce.Stop();
        _filterDebounce.Start();
    }
    private void FilterTick(object? sender, EventArgs e) { _filterDebounce?.Stop(); ApplyFilter(); }
    /// <summary>
    /// The case box reuses the same debounce; the event args are not read.
    /// </summary>
    private void FilterCase_Changed(object s, RoutedEventArgs e) => Filter_Changed(s, null!);

    private bool _savedFilterActive;
    private string? _filterTip; // the toolbar box's authored tooltip

    private string _filterMask = "";
    internal string FilterError { get; private set; } = "";

    private void ApplyFilter()
    {
        _filterMask = FilterBox.Text.Trim();
        var view = CollectionViewSource.GetDefaultView(Rows);
        var pf = PaneFilter.FromQuickText(_filterMask, FilterCaseBox.IsChecked == true);
        var saved = _savedFilter is null ? null : PaneFilter.FromSpec(_savedFilter);
        // An inactive saved filter is treated as none.
        if (saved is { IsActive: false }) saved = null;
        // Captured on the first call, before any error text overwrites the tooltip.
        _filterTip ??= FilterBox.ToolTip as string;

        // An invalid mask surfaces its errors in the tooltip and a danger-colored
        // border; cleared whenever the mask compiles again or empties.
        if (pf.Errors.Count > 0)
        {
            FilterBox.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
            FilterError = string.Join("\n", pf.Errors);
            FilterBox.ToolTip = $"{FilterError}\n\n{_filterTip}";
        }
        else
        {
            FilterBox.ClearValue(Control.BorderBrushProperty);
            FilterError = "";
            if (_filterTip is not null) FilterBox.ToolTip = _filterTip;
        }

        // With neither filter active the predicate is removed entirely, so refreshes skip the
        // per-row call.
        if (!pf.IsActive && saved is null) view.Filter = null;
        else view.Filter = o => o is FileRow r && (saved is null
            || saved.Visible(r.Name, r.IsParent, r.IsDirectory, r.IsDirectory ? -1L : r.Size, r.Modified))
            && (!pf.IsActive || pf.Visible(r.Name, r.IsParent, r.IsDirectory, r.IsDirectory ? -1L : r.Size, r.Modified));
        _savedFilterActive = saved is not null;
        UpdateStatus();
    }

    private static Regex? WildcardToRegex(string mask) => FileMask.PanelRegex(mask);

    // Built once per sort change — never in the comparison delegate, which reflects and
    // allocates on the O(n log n) hot path.
    private void ApplySort()
    {
        // Only a ListCollectionView supports a custom comparer; any other view keeps its default
        // order.
        if (CollectionViewSource.GetDefaultView(Rows) is ListCollectionView lcv)
            lcv.CustomSort = new RowComparer(_sortColumn, _sortDir);
    }

    private static int CompareBy(string property, FileRow a, FileRow b) => property switch
    {
        nameof(FileRow.IsParent) => a.IsParent.CompareTo(b.IsParent),
        nameof(FileRow.IsDirectory) => a.IsDirectory.CompareTo(b.IsDirectory),
        nameof(FileRow.Size) => a.Size.CompareTo(b.Size),
        nameof(FileRow.Modified) => Nullable.Compare(a.Modified, b.Modified),
        nameof(FileRow.TypeLabel) => string.Compare(a.TypeLabel, b.TypeLabel, StringComparison.CurrentCulture),
        nameof(FileRow.Permissions) => string.Compare(a.Permissions, b.Permissions, StringComparison.CurrentCulture),
        nameof(FileRow.Owner) => string.Compare(a.Owner, b.Owner, StringComparison.CurrentCulture),
        nameof(FileRow.Group) => string.Compare(a.Group, b.Group, StringComparison.CurrentCulture),
        _ => CompareNames(a, b),
    };

    /// <summary>Up row first, then folders, then alphabetical (natural when enabled)
    /// — the default sort and the secondary key of every other sort.</summary>
    private static int CompareNames(FileRow a, FileRow b)
    {
        int gA = a.IsParent ? 0 : (a.IsDirectory ? 1 : 2);
        int gB = b.IsParent ? 0 : (b.IsDirectory ? 1 : 2);
        if (gA != gB) return gA.CompareTo(gB);
        // Read on every comparison. A change takes effect at the next view refresh, such as the
        // one in ApplyAppearance.
        if (!App.Settings.NaturalSort)
            return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        return Display.NaturalCompare(a.Name, b.Name);
    }

    /// <summary>Shared by the constructor and the settings flows: applies the layout
    /// settings to an already-built toolbar.</summary>
    public void ApplyAppearance()
    {
        var s = App.Settings;
        HomeBtn.Visibility = s.PaneToolbarHome ? Visibility.Visible : Visibility.Collapsed;
        UpBtn.Visibility = s.PaneToolbarUp ? Visibility.Visible : Visibility.Collapsed;
        RefreshBtn.Visibility = s.PaneToolbarRefresh ? Visibility.Visible : Visibility.Collapsed;
        NewFolderBtn.Visibility = s.PaneToolbarNewFolder ? Visibility.Visible : Visibility.Collapsed;
        FilterBtn.Visibility = s.PaneToolbarFilter ? Visibility.Visible : Visibility.Collapsed;
        BackBtn.Visibility = ForwardBtn.Visibility = s.PaneToolbarBackForward ? Visibility.Visible : Visibility.Collapsed;

        foreach (var btn in new[] { HomeBtn, UpBtn, RefreshBtn, NewFolderBtn, FilterBtn, BackBtn, ForwardBtn })
        {
            Services.Icons.SetIconSize(btn, s.BigToolbarIcons ? 20 : 15);
            btn.Width = s.BigToolbarIcons ? 40 : 30;
            btn.Height = s.BigToolbarIcons ? 40 : 32;
        }

        ApplyColumns();
        // Font size is limited to 9..24 whatever the settings hold.
        List.FontSize = Math.Clamp(s.PaneFontSize, 9, 24);
        List.FontFamily = string.IsNullOrWhiteSpace(s.PaneFontFamily)
            ? (FontFamily)FindResource("UiFont")
            : new FontFamily(s.PaneFontFamily);
        CollectionViewSource.GetDefaultView(Rows).Refresh();
    }

    /// <summary>Folder and file counts for the status line, in one pass over the rows.</summary>
    private int _dirCount, _fileCount;
    private void RecountRows()
    {
        int d = 0, f = 0;
        // The parent row counts as neither a folder nor a file.
        foreach (var r in Rows) { if (!r.IsParent) { if (r.IsDirectory) d++; else f++; } }
        _dirCount = d; _fileCount = f;
    }

    private void UpdateStatus()
    {
        long total = 0;
        int count = 0;
        foreach (FileRow r in List.SelectedItems)
        {
            if (r.IsParent) continue;
            count++;
            // Only files with a positive size add to the byte total; selected folders count but
            // add no bytes.
            if (!r.IsDirectory && r.Size > 0) total += r.Size;
        }
        StatusText.Text = (count > 0
            ? $"{count} {L10n.T("seçili")} ({Format.Size(total)}) — {_dirCount} {L10n.T("klasör")}, {_fileCount} {L10n.T("dosya")}"
            : $"{_dirCount} {L10n.T("klasör")}, {_fileCount} {L10n.T("dosya")}")
            + (_savedFilterActive ? " · " + L10n.T("site süzgeci etkin") : "");
        if (CacheNote is not null)
            StatusText.Text += "  ·  ⟲ " + CacheNote;
        // Explain the cache note on hover.
        StatusText.ToolTip = CacheNote is null ? null
            : L10n.T("Bu liste gezinme önbelleğinden gösteriliyor; sunucudaki son durumu görmek için Yenile (F5). Silme, eşitleme ve ayna kararları her zaman taze listeye dayanır.");
    }

    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Only trimmed here; validating the path is left to the handler.
            NavigateRequested?.Invoke(PathBox.Text.Trim());
            e.Handled = true;
        }
    }

    private void Back_Click(object s, RoutedEventArgs e) => BackRequested?.Invoke();
    private void Forward_Click(object s, RoutedEventArgs e) => ForwardRequested?.Invoke();

    public void SetNavState(bool canBack, bool canForward)
    {
        BackBtn.IsEnabled = canBack;
        ForwardBtn.IsEnabled = canForward;
    }

    private void Up_Click(object s, RoutedEventArgs e) => UpRequested?.Invoke();
    private void Home_Click(object s, RoutedEventArgs e) => HomeRequested?.Invoke();
    private void Refresh_Click(object s, RoutedEventArgs e) => RefreshRequested?.Invoke();
    private void NewFolder_Click(object s, RoutedEventArgs e) => NewFolderRequested?.Invoke();

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // rows exist only below the header — a double-click on a column divider would
        // otherwise open the focused row (resize counts too)
        if (e.OriginalSource is DependencyObject d && FindAncestor<GridViewColumnHeader>(d) is not null) return;
        if (List.SelectedItem is FileRow row) ItemActivated?.Invoke(row);
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        // List-level keys first; they take precedence over the pane shortcut map.
        switch (e.Key)
        {
            case Key.Enter when List.SelectedItem is FileRow r:
                ItemActivated?.Invoke(r); e.Handled = true; return;
            // Only a bare Tab switches panes; Shift+Tab keeps normal focus movement.
            case Key.Tab when Keyboard.Modifiers == ModifierKeys.None:
                SwitchPaneRequested?.Invoke(); e.Handled = true; return;
            case Key.Back: UpRequested?.Invoke(); e.Handled = true; return;
            case Key.A when Keyboard.Modifiers == ModifierKeys.Control:
                List.SelectAll(); e.Handled = true; return;
            case Key.X when Keyboard.Modifiers == ModifierKeys.Control:
                CutRequested?.Invoke(); e.Handled = true; return;
            case Key.V when Keyboard.Modifiers == ModifierKeys.Control:
                PasteRequested?.Invoke(); e.Handled = true; return;
        }
        // The rest goes through the pane shortcut map (Alt combinations arrive as Key.System).
        var action = Shortcuts.PaneActionFor(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
        if (action is not null && RunPaneAction(action)) e.Handled = true;
    }

    private bool _statusPending;
    private bool _bulkSelect;

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Suppressed during a bulk selection; SelectRows calls this once afterwards.
        if (_bulkSelect) return;
        // Coalesced: the byte/count summary walks every selected row, so it runs once
        // after input settles rather than on every change.
        if (!_statusPending)
        {
            _statusPending = true;
            // Background priority runs after pending input, so one status pass covers a burst of
            // changes.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _statusPending = false;
                UpdateStatus();
            });
        }
        // Listeners are notified on every change; only the status text is coalesced.
        SelectionChanged?.Invoke();
    }

    private void List_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // Right-clicking an un-highlighted row re-targets the menu at it, as in Explorer.
        if (e.OriginalSource is DependencyObject dep &&
            FindAncestor<ListViewItem>(dep) is { } item && !item.IsSelected)
        {
            List.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    /// <summary>Remote rows → a native, alive Explorer drop (window wires it).</summary>
    public Func<IReadOnlyList<FileRow>, bool>? ExternalDrag { get; set; }

    private Point _dragStart;

    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        // Drags can start only on a row, not on a header, the scrollbar or empty space.
        _mayDrag = e.OriginalSource is DependencyObject source && FindAncestor<ListViewItem>(source) is not null;
    }

    private bool _mayDrag;

    private void List_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_mayDrag || e.LeftButton != MouseButtonState.Pressed) return;
        var d = e.GetPosition(null) - _dragStart;
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var selected = SelectedRows;
        if (selected.Count == 0) return;
        // Cleared so one press starts at most one drag.
        _mayDrag = false;
        // Remote rows → real desktop files, when the window wires an external drag.
        if (IsRemote && ExternalDrag is not null && ExternalDrag(selected)) return;
        var data = new DataObject("obnoTra/rows", new DragPayload
        {
            FromRemote = IsRemote,
            Rows = [.. selected],
        });
        DragDrop.DoDragDrop(List, data, DragDropEffects.Copy);
    }

    private ListSortDirection _sortDir = ListSortDirection.Ascending;

    private void Header_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null) return;
        // The column's token names what it sorts by; an unmapped column falls back
        // to the default criterion.
        string prop = _idByCol is not null && _idByCol.TryGetValue(header.Column, out var id)
            ? PaneColumns.Find(id).SortKey : "SortKey";
        // Clicking the current sort key again flips direction; a new key starts ascending. Columns
        // sharing a sort key toggle each other.
        _sortDir = prop == _sortColumn
            ? (_sortDir == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending)
            : ListSortDirection.Ascending;
        _sortColumn = prop;
        ApplySort();
    }

    /// <summary>Walks visual ancestors until a <typeparamref name="T"/> is found or
    /// the tree ends.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T t) return t;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    internal sealed class RowComparer(string column, ListSortDirection dir) : System.Collections.IComparer
    {
        public int Compare(object? x, object? y)
        {
            // Non-row items compare as equal.
            if (x is not FileRow a || y is not FileRow b) return 0;
            // These early returns come before the descending flip, so the parent row stays first
            // in both directions.
            if (a.IsParent != b.IsParent) return a.IsParent ? -1 : 1; // [Üst dizin] always first
            if (column != "SortKey" && a.IsDirectory != b.IsDirectory)
                return a.IsDirectory ? -1 : 1;           // folders above files whenever sorting by a field
            int cmp = CompareBy(column, a, b);
            if (cmp == 0 && column != "SortKey")
                cmp = CompareNames(a, b);                // secondary key: name order
            // For the default "SortKey" order, the folder-before-file grouping in CompareNames is
            // negated too, so descending puts files above folders.
            return dir == ListSortDirection.Descending ? -cmp : cmp;
        }
    }
}
