/*
 * Builds a batch rename for a set of file rows and shows a live preview. Every text, check box and
 * combo change reruns UpdatePreview, which derives a new name for each row through find/replace,
 * case change, prefix, suffix and numbering. MarkConflicts then flags rows whose target is
 * invalid, already taken in the folder, or shared by several rows. Ok_Click copies the changed
 * rows that have no conflict into Renames for the owner to read after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class BatchRenameWindow : Window
{
    /// <summary>
    /// Holds the selection minus the parent entry; its order sets the numbering sequence.
    /// </summary>
    private readonly List<FileRow> _items;
    /// <summary>
    /// Holds names in the folder that are outside the selection. They are gathered once here and
    /// reused by every preview as names a target must not take.
    /// </summary>
    private readonly HashSet<string> _unselectedNames;

    /// <summary>
    /// Filled only by Ok_Click; the caller reads it after the dialog returns true.
    /// </summary>
    public List<(FileRow src, string newName)> Renames { get; } = new();

    /// <summary>
    /// Holds the rows of the latest preview, so Ok_Click acts on exactly what the user saw.
    /// </summary>
    private List<Row> _rows = new();

    public BatchRenameWindow(Window owner, IReadOnlyList<FileRow> items,
        IEnumerable<FileRow>? allFolderRows = null)
    {
        InitializeComponent();
        DialogLayout.FillLastColumn(PreviewList);
        L10n.Apply(this);
        Owner = owner;
        _items = items.Where(r => !r.IsParent).ToList();

        _unselectedNames = CollectUnselectedNames(_items, allFolderRows);

        foreach (var t in new[] { FindBox, ReplaceBox, PrefixBox, SuffixBox, NumStartBox, NumDigitsBox, NumSepBox })
            t.TextChanged += (_, _) => UpdatePreview();
        foreach (var c in new[] { RegexBox, CaseBox, NumberBox, KeepExtBox })
        { c.Checked += (_, _) => UpdatePreview(); c.Unchecked += (_, _) => UpdatePreview(); }
        NumPosBox.SelectionChanged += (_, _) => UpdatePreview();
        CaseModeBox.SelectionChanged += (_, _) => UpdatePreview();
        // The first preview runs on Loaded, so the list and summary are filled before any input.
        Loaded += (_, _) => UpdatePreview();
    }

    /// <summary>Seçilmemiş kardeş adlar: verilen klasör listesinden, verilmezse ilk yerel dosyanın klasöründen.</summary>
    internal static HashSet<string> CollectUnselectedNames(IReadOnlyList<FileRow> selected,
        IEnumerable<FileRow>? allFolderRows = null)
    {
        // Names compare case-insensitively here and in MarkConflicts, so "A.txt" and "a.txt" count
        // as the same name.
        var sel = selected.Where(r => !r.IsParent).Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unsel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (allFolderRows != null)
        {
            foreach (var r in allFolderRows)
                if (!r.IsParent && !sel.Contains(r.Name)) unsel.Add(r.Name);
        }
        else
        {
            // Without a folder listing, the folder comes from the first row whose path does not
            // start with '/'. Only that one directory is scanned.
            var first = selected.FirstOrDefault(r => !r.IsParent && !string.IsNullOrEmpty(r.FullPath) && !r.FullPath.StartsWith('/'));
            if (first != null)
            {
                var dir = System.IO.Path.GetDirectoryName(first.FullPath);
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                {
                    try
                    {
                        foreach (var p in System.IO.Directory.EnumerateFileSystemEntries(dir))
                        {
                            var n = System.IO.Path.GetFileName(p);
                            if (!string.IsNullOrEmpty(n) && !sel.Contains(n)) unsel.Add(n);
                        }
                    }
                    catch { /* okunamayan dizin — tarama eksik kalır */ }
                }
            }
        }
        return unsel;
    }

    private void UpdatePreview()
    {
        string find = FindBox.Text;
        string repl = ReplaceBox.Text ?? "";
        bool useRegex = RegexBox.IsChecked == true;
        bool matchCase = CaseBox.IsChecked == true;
        string prefix = PrefixBox.Text ?? "";
        string suffix = SuffixBox.Text ?? "";
        bool keepExt = KeepExtBox.IsChecked == true;
        bool addNum = NumberBox.IsChecked == true;
        // Start falls back to 1 when it does not parse; digits falls back to 0, meaning no
        // padding, when it does not parse or lies outside 0 to 12.
        int start = int.TryParse(NumStartBox.Text, out var s) ? s : 1;
        int digits = int.TryParse(NumDigitsBox.Text, out var d) && d >= 0 && d <= 12 ? d : 0;
        string sep = NumSepBox.Text ?? "";
        // Index 0 puts the number in front; any other index appends it.
        bool numFront = NumPosBox.SelectedIndex == 0;
        // caseMode 1 lowercases, 2 uppercases and 3 title-cases the lowercased base, all in the
        // current culture; any other value leaves the base as it is.
        int caseMode = CaseModeBox.SelectedIndex;

        Regex? rx = null;
        bool bad = false;
        // A regex is built only for a non-empty find text. An invalid pattern sets bad, which
        // skips find/replace for all rows and disables Apply. The 250 ms timeout bounds each
        // match.
        if (!string.IsNullOrEmpty(find) && useRegex)
            try { rx = new Regex(find, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)); }
            catch { bad = true; }

        var rows = new List<Row>();
        int idx = 0;
        foreach (var it in _items)
        {
            string full = it.Name;
            string baseName = full, ext = "";
            if (keepExt && !it.IsDirectory)
            {
                // Requiring dot > 0 keeps names that start with a dot whole. For example,
                // "a.tar.gz" splits into "a.tar" and ".gz", and only "a.tar" is edited.
                int dot = full.LastIndexOf('.');
                if (dot > 0) { baseName = full.Substring(0, dot); ext = full.Substring(dot); }
            }

            // Bul/Değiştir
            if (!string.IsNullOrEmpty(find) && !bad)
            {
                if (rx != null)
                {
                    // A timeout sets bad, so later rows skip replacement and the summary reports
                    // an invalid regex.
                    try { baseName = rx.Replace(baseName, repl); }
                    catch (RegexMatchTimeoutException) { bad = true; }
                }
                else
                {
                    baseName = baseName.Replace(find, repl,
                        matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                }
            }

            // Büyük/küçük harf
            baseName = caseMode switch
            {
                1 => baseName.ToLower(System.Globalization.CultureInfo.CurrentCulture),
                2 => baseName.ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                3 => System.Globalization.CultureInfo.CurrentCulture.TextInfo
                        .ToTitleCase(baseName.ToLower(System.Globalization.CultureInfo.CurrentCulture)),
                _ => baseName
            };

            // Prefix and suffix wrap only the base, so a kept extension always stays last.
            if (prefix.Length > 0) baseName = prefix + baseName;
            if (suffix.Length > 0) baseName = baseName + suffix;

            if (addNum)
            {
                // idx counts every row, changed or not. With start 1, digits 3 and sep "_" in
                // front, the third row becomes "003_name".
                string num = (start + idx).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0');
                baseName = numFront ? num + sep + baseName : baseName + sep + num;
            }

            string result = baseName + ext;
            // Changed uses an ordinal, case-sensitive compare, so a rename that only changes
            // letter case still counts as a change.
            rows.Add(new Row { Src = it, OldName = full, NewName = result, Changed = result != full });
            idx++;
        }

        // Aynı klasörde çakışma: hedef ad zaten var (dışarıdan ya da listedeki başka dosyadan).
        MarkConflicts(rows, _unselectedNames);

        PreviewList.ItemsSource = rows;
        int changed = rows.Count(r => r.Changed), conflicts = rows.Count(r => r.Conflict);
        SummaryText.Text = bad ? L10n.T("Geçersiz regex — düzeltin.")
            : conflicts > 0 ? string.Format(L10n.T("{0} ad değişecek, {1} çakışma (turuncu) atlanacak."), changed, conflicts)
            : string.Format(L10n.T("{0} ad değişecek, {1} değişmiyor."), changed, _items.Count - changed);
        // Conflicts are only ever set on changed rows, so changed > conflicts means at least one
        // rename can go ahead.
        ApplyButton.IsEnabled = !bad && changed > conflicts;
        _rows = rows;
    }

    /// <summary>Hedef ad değişmeyen ya da seçilmemiş bir adla çakışıyorsa, geçersizse ya da birden çok satır
    /// aynı ada dönüşüyorsa satır çakışma olarak işaretlenir.</summary>
    internal static void MarkConflicts(IReadOnlyList<Row> rows,
        IEnumerable<string>? unselectedNames = null)
    {
        // Rows that keep their old name still occupy it, so those names join the unselected ones
        // as taken targets.
        var existing = rows.Where(r => !r.Changed).Select(r => r.OldName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (unselectedNames != null)
            foreach (var n in unselectedNames) existing.Add(n);
        var targetCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows.Where(r => r.Changed))
        {
            // Boş ad ya da yol ayırıcı içeren ad geçersiz
            if (string.IsNullOrWhiteSpace(r.NewName) || r.NewName.IndexOfAny(['/', '\\']) >= 0)
            { r.Conflict = true; continue; }
            // Targets are counted in this pass and duplicates are flagged in a second pass.
            // Flagging in a single pass would miss the first row of each pair.
            targetCount.TryGetValue(r.NewName, out var n);
            targetCount[r.NewName] = n + 1;
            // Aynı klasörde başka dosyayla çakışma (hedef zaten var)
            if (existing.Contains(r.NewName)) r.Conflict = true;
        }
        // Seçilenler arası: aynı yeni ada dönüşenler (örn. tüm dosyaları "x" yapınca) — hepsi atlanır
        foreach (var r in rows.Where(r => r.Changed))
            if (targetCount.TryGetValue(r.NewName, out var n) && n > 1) r.Conflict = true;
    }

    /// <summary>
    /// One preview line bound to PreviewList. NewBrush shows a conflict in DangerBrush, a change in
    /// InfoBrush and an unchanged name in MutedTextBrush.
    /// </summary>
    internal sealed class Row
    {
        public FileRow Src = null!;
        public string OldName { get; set; } = "";
        public string NewName { get; set; } = "";
        public bool Changed { get; set; }
        public bool Conflict { get; set; }
        public System.Windows.Media.Brush NewBrush => Conflict ? Themes.Res("DangerBrush")
            : Changed ? Themes.Res("InfoBrush") : Themes.Res("MutedTextBrush");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Renames.Clear();
        foreach (var r in _rows.Where(r => r.Changed && !r.Conflict)) // çakışanlar atlanır
            Renames.Add((r.Src, r.NewName));
        // When nothing is left to apply, the dialog returns false, so callers get no rename list.
        if (Renames.Count == 0) { DialogResult = false; return; }
        DialogResult = true;
    }
}
