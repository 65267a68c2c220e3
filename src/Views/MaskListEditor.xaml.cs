/*
 * Edits a list of masks, each validated on its own through TransferFilter.Validate with the
 * current case setting, plus a draft box (NewBox) whose text may hold several masks. A
 * double-clicked entry becomes the edited entry: its text goes into the box, and it stays in
 * Entries until TryAdd commits a valid draft into its slot. Text, ErrorCount and EffectiveMasks
 * already treat a valid uncommitted draft as committed, so readers see the result before Enter or
 * Add is pressed. Changes to the list or the draft raise Changed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Birden cok maskenin LISTE duzenleyicisi. Her satir AYRI AYRI dogrulanir;
/// hatali satir kendi hata metniyle gosterilir.
///
/// Yazma alani "son satir" gibidir: Enter ile maske kabul edilir, Esc ile
/// duzenleme iptal edilir, listede Delete ile secili satirlar silinir,
/// satira cift tiklamak onu geri yazma alanina alir.
/// </summary>
public partial class MaskListEditor : UserControl
{
    public ObservableCollection<Entry> Entries { get; } = new();

    /// <summary>Maske listesi ya da yazma alani degistiginde tetiklenir.</summary>
    public event EventHandler? Changed;

    public MaskListEditor()
    {
        InitializeComponent();
        ListBox.ItemsSource = Entries;
        // Shows EmptyText whenever a collection change leaves the list with zero entries, and
        // hides it otherwise.
        Entries.CollectionChanged += (_, _) =>
            EmptyText.Visibility = Entries.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Cift tiklanip yazma alanina alinan satir.</summary>
    private Entry? _editing;

    private bool _case;
    /// <summary>Buyuk/kucuk harf duyarliligi — dogrulamaya iletilir.
    /// Degisirse mevcut satirlar yeniden dogrulanir.</summary>
    public bool CaseSensitive
    {
        get => _case;
        set
        {
            // Setting the same value does nothing; a real change rebuilds every entry's Error
            // through Revalidate.
            if (_case == value) return;
            _case = value;
            Revalidate();
        }
    }

    public string Hint { get => HintText.Text; set => HintText.Text = value; }

    public sealed class Entry
    {
        /// <summary>
        /// Text is init-only, so revalidation builds new Entry objects instead of editing them,
        /// which is why Revalidate must remap _editing.
        /// </summary>
        public string Text { get; init; } = "";
        /// <summary>null = gecerli.</summary>
        public string? Error { get; set; }
        public bool HasError => Error != null;
    }

    /// <summary>
    /// Replaces the whole list: drops any edit in progress and the draft, then validates each mask
    /// from the split input. Unlike TryAdd, it keeps invalid masks (with their Error) and does no
    /// duplicate check.
    /// </summary>
    public void SetText(string masks)
    {
        _editing = null;
        if (NewBox.Text.Length > 0) NewBox.Clear();
        Entries.Clear();
        foreach (var m in FilterForm.SplitMasks(masks))
            Entries.Add(new Entry { Text = m, Error = Check(m) });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Listedeki maskeler ile yazma alanindaki gecerli taslagin
    /// birlesimi.</summary>
    public string Text => FilterForm.JoinMasks(EffectiveMasks());

    /// <summary>
    /// Counts invalid entries but leaves out the edited entry while a valid draft exists, because
    /// EffectiveMasks replaces that entry with the draft. Example: an entry with an error is
    /// double-clicked and the box holds a valid mask, so the entry is not counted; if the draft is
    /// emptied or made invalid, it counts again.
    /// </summary>
    public int ErrorCount => Entries.Count(e => e.HasError && (!ReferenceEquals(e, _editing) || !HasPendingDraft || PendingError != null));

    /// <summary>Yazma alanindaki ilk hatali maskenin hatasi; yoksa null.</summary>
    public string? PendingError
    {
        get
        {
            // Stops at the first invalid mask and prefixes its error with the mask text, the same
            // format NewBox_Changed and TryAdd use.
            foreach (var m in FilterForm.SplitMasks(NewBox.Text))
            {
                string? err = Check(m);
                if (err != null) return $"{m}: {err}";
            }
            return null;
        }
    }

    public bool HasPendingDraft
        => FilterForm.SplitMasks(NewBox.Text).Count > 0;

    /// <summary>Hatasiz bir taslak varsa onu duzenlenen satirin yerine
    /// (ya da sona) katarak maske listesini dondurur.</summary>
    private List<string> EffectiveMasks()
    {
        var masks = Entries.Select(e => e.Text).ToList();
        var pending = FilterForm.SplitMasks(NewBox.Text);
        // An empty or partly invalid draft is ignored as a whole, so the edited entry keeps its
        // old text in the result.
        if (pending.Count == 0 || PendingError != null) return masks;

        // Example: Entries [a, b, c] with b being edited, and a draft that splits into [d, a].
        // Removing b gives [a, c] with at = 1; d goes in at index 1, giving [a, d, c]; a is
        // skipped as already present. With no edited entry, the draft masks are appended.
        int at = _editing != null ? Entries.IndexOf(_editing) : -1;
        if (at >= 0)
        {
            masks.RemoveAt(at);
        }
        else
        {
            at = masks.Count;
        }

        foreach (var m in pending)
            if (!masks.Contains(m)) masks.Insert(at++, m);
        return masks;
    }

    public bool TryCommitPending(out string error)
    {
        error = null!;
        // With nothing to commit, only the edit state is dropped and the call succeeds.
        if (!HasPendingDraft)
        {
            CancelEdit();
            return true;
        }
        // On failure, error holds the first invalid mask's message and the box keeps its text.
        if (TryAdd(NewBox.Text, out error))
        {
            NewBox.Clear();
            return true;
        }
        return false;
    }

    public void CancelEdit()
    {
        // If the box is already empty there is no Clear, so the refresh is run by hand:
        // NewBox_Changed with null args skips raising Changed, which is then raised once here.
        bool hadDraft = NewBox.Text.Length > 0;
        _editing = null;
        if (hadDraft) NewBox.Clear();
        else
        {
            NewBox_Changed(this, null!);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string? Check(string mask)
    {
        var problems = TransferFilter.Validate(mask, _case);
        // Joins all problem texts with a space; null means the mask is valid.
        return problems.Count == 0 ? null : string.Join(" ", problems);
    }

    private void Revalidate()
    {
        // The edited entry's index is read before clearing, because the rebuilt entries are new
        // instances and _editing must point at the one in the same slot.
        var snap = Entries.ToList();
        int at = _editing != null ? snap.IndexOf(_editing) : -1;
        Entries.Clear();
        foreach (var e in snap)
            Entries.Add(new Entry { Text = e.Text, Error = Check(e.Text) });
        if (at >= 0) _editing = Entries[at];
        // Also refreshes the draft's error text and the Add button, since the draft's validity
        // depends on the case setting too.
        NewBox_Changed(this, null!);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false with error left null when the input splits into no masks, and false with the
    /// first failing mask's error if any part is invalid; in both cases the list is untouched.
    /// </summary>
    public bool TryAdd(string text, out string error)
    {
        error = null!;
        var parts = FilterForm.SplitMasks(text);
        if (parts.Count == 0) return false;

        foreach (var p in parts)
        {
            string? err = Check(p);
            if (err != null) { error = $"{p}: {err}"; return false; }
        }

        // Duzenlenen satir varsa silinir, yeni maskeler onun yerine eklenir.
        int at = _editing != null ? Entries.IndexOf(_editing) : -1;
        if (at >= 0)
        {
            Entries.RemoveAt(at);
        }
        else
        {
            at = Entries.Count;
        }
        // The edit ends in every successful case. If each part already exists, the edited entry is
        // removed and nothing takes its slot.
        _editing = null;

        foreach (var p in parts)
        {
            // Skips masks already present, including ones inserted earlier in this loop. New
            // entries carry no Error because every part was validated above.
            if (Entries.Any(x => x.Text == p)) continue;
            Entries.Insert(at++, new Entry { Text = p });
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void RemoveSelected()
    {
        // Copied to a list first, because removing from Entries alters SelectedItems while it is
        // being enumerated.
        foreach (var e in ListBox.SelectedItems.OfType<Entry>().ToList())
        {
            // The draft text stays in the box, so a later commit appends it instead of replacing a
            // row.
            if (ReferenceEquals(e, _editing)) _editing = null;
            Entries.Remove(e);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void NewBox_Changed(object s, TextChangedEventArgs e)
    {
        // Shows only the first invalid mask. Add is enabled only for a non-empty draft with no
        // errors.
        string? firstErr = null;
        foreach (var m in FilterForm.SplitMasks(NewBox.Text))
        {
            string? err = Check(m);
            if (err != null) { firstErr = $"{m}: {err}"; break; }
        }
        NewError.Text = firstErr ?? "";
        NewError.Visibility = firstErr == null ? Visibility.Collapsed : Visibility.Visible;
        AddBtn.IsEnabled =
            firstErr == null &&
            FilterForm.SplitMasks(NewBox.Text).Count > 0;

        // Null args mark a direct call from this class, whose caller raises Changed itself.
        if (e != null) Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Failure with a null error means the draft split into no masks, so nothing is shown.
        if (TryAdd(NewBox.Text, out var error))
        {
            NewBox.Clear();
            NewBox.Focus();
        }
        else if (error != null)
        {
            NewError.Text = error;
            NewError.Visibility = Visibility.Visible;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
        => RemoveSelected();

    private void NewBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // With no draft and no edit, Escape is left unhandled so it keeps routing to the
            // enclosing elements.
            if (!HasPendingDraft && _editing == null) return;
            CancelEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is always marked handled, even for an empty draft.
            e.Handled = true;
            Add_Click(sender, e);
        }
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            RemoveSelected();
            e.Handled = true;
        }
    }

    /// <summary>Cift tik: satiri yazma alanina alir.</summary>
    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The entry stays in the list until a commit replaces it; Escape or CancelEdit just
        // forgets the edit.
        if (ListBox.SelectedItem is not Entry ent) return;
        _editing = ent;
        NewBox.Text = ent.Text;
        NewBox.Focus();
        NewBox.CaretIndex = NewBox.Text.Length;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
