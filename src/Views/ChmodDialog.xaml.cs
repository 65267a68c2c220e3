/*
 * Backs a permission dialog in which nine check boxes, an octal text field and a symbolic string
 * always show the same mode, with an optional recursive section that takes separate file and
 * folder modes. Every input change goes through BuildRequest and then UpdateWarning, which shows
 * the resulting warning or error and enables Apply only for a valid request. Ok_Click asks for
 * confirmation on recursive requests and then hands off to RunAsync. RunAsync passes the request
 * to RemoteChmod, shows throttled progress, and leaves the outcome in Result. The dialog refuses
 * to close while the run is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Chmod diyaloğu: dokuz izin kutusu ↔ sekizlik alan ↔ sembolik gösterim hep eşleşir. Seçimde
/// klasör varsa özyinelemeli bölüme geçilerek dosyalara/klasörlere ayrı ayrı izin uygulanabilir.
/// Çalıştırma sırasında diyalog kapatılamaz: Durdur iptal eder, ilerleme sayacı gösterilir;
/// bitince özet ile hatalı/atlanan öğeler kullanıcıya gösterilir. "Kapat" sonra sonuçla kapatır.
/// </summary>
public partial class ChmodDialog : Window
{
    readonly CheckBox[] _boxes; // i. kutu = i. bit (0: diğerleri çalıştırma … 8: sahip okuma)
    /// <summary>
    /// Set while code writes to the boxes or text fields, so the change events those writes raise
    /// do not feed back into SetMode or Octal_Changed.
    /// </summary>
    bool _updating;
    readonly IReadOnlyList<FileRow> _rows;
    readonly IRemoteClient _client;
    readonly CancellationToken _sessionCt;
    readonly Action<string, int>? _changed;
    CancellationTokenSource? _cts;
    /// <summary>
    /// True only while RunAsync is waiting on the remote run; the Closing handler and Cancel_Click
    /// turn it into a cancellation.
    /// </summary>
    bool _running;

    public ChmodResult? Result { get; private set; }

    public ChmodDialog(Window owner, IReadOnlyList<FileRow> rows, IRemoteClient client,
        CancellationToken sessionCt, Action<string, int>? changed = null, bool recursive = false)
    {
        InitializeComponent();
        L10n.Apply(this);
        Owner = owner;
        _rows = rows;
        _client = client;
        _sessionCt = sessionCt;
        _changed = changed;
        _boxes = [C0, C1, C2, C3, C4, C5, C6, C7, C8];
        TargetText.Text = rows.Count == 1
            ? rows[0].FullPath
            : string.Format(L10n.T("{0} öğe seçili"), rows.Count);
        // İlk öğenin modu bilinmiyorsa öneri (klasör/dosya) gösterilir.
        int initial = rows[0].Mode >= 0 ? rows[0].Mode : PermissionBits.Recommended(rows[0].IsDirectory);
        SetMode(initial);
        // Recursion is offered only if at least one selected row is a directory.
        RecursiveBox.IsEnabled = rows.Any(r => r.IsDirectory);
        if (recursive && RecursiveBox.IsEnabled)
        {
            RecursiveBox.IsChecked = true;
            ApplyRecursiveUi();
        }
        Closing += (_, e) =>
        {
            // Çalışırken kapatma engellenir, iş iptal edilir.
            if (_running) { e.Cancel = true; _cts?.Cancel(); }
        };
    }

    /// <summary>
    /// Writes the mode to every view at once; the guard is cleared before UpdateWarning so later
    /// user edits are handled normally.
    /// </summary>
    void SetMode(int mode)
    {
        _updating = true;
        for (int i = 0; i < 9; i++)
            _boxes[i].IsChecked = (mode & (1 << i)) != 0;
        OctalBox.Text = PermissionBits.ToOctal(mode);
        SymbolicText.Text = RemotePath.ModeToString(mode);
        _updating = false;
        UpdateWarning();
    }

    int ReadBoxes()
    {
        int mode = 0;
        for (int i = 0; i < 9; i++)
            if (_boxes[i].IsChecked == true) mode |= (1 << i);
        return mode;
    }

    void Box_Click(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        SetMode(ReadBoxes());
    }

    void Octal_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        string text = OctalBox.Text.Trim();
        // Four digits are accepted but masked to the low nine bits. For example, "4755" parses to
        // 2541 and becomes 2541 & 511 = 493 (0755), so special bits are dropped. The field text
        // itself is not rewritten.
        if (text.Length is >= 3 and <= 4 && text.All(c => c is >= '0' and <= '7'))
        {
            int mode = Convert.ToInt32(text, 8) & 511;
            _updating = true;
            for (int i = 0; i < 9; i++)
                _boxes[i].IsChecked = (mode & (1 << i)) != 0;
            SymbolicText.Text = RemotePath.ModeToString(mode);
            _updating = false;
        }
        UpdateWarning();
    }

    void Recursive_Click(object sender, RoutedEventArgs e) => ApplyRecursiveUi();
    void Scope_Click(object sender, RoutedEventArgs e) => ApplyRecursiveUi();
    void RecMode_Changed(object sender, TextChangedEventArgs e) => UpdateWarning();

    /// <summary>
    /// Fills the common 644 file / 755 folder pair and switches the scope to both kinds.
    /// </summary>
    void WpPreset_Click(object sender, RoutedEventArgs e)
    {
        FileModeBox.Text = "644";
        DirModeBox.Text = "755";
        RecBoth.IsChecked = true;
        ApplyRecursiveUi();
    }

    /// <summary>
    /// Özyinelemeli seçildiğinde bit gridi ve sekizlik satır devre dışı kalır; seçilen kapsama
    /// göre dosya/klasör izin alanları açılır.
    /// </summary>
    void ApplyRecursiveUi()
    {
        bool rec = RecursiveBox.IsChecked == true;
        RecursivePanel.Visibility = rec ? Visibility.Visible : Visibility.Collapsed;
        BitsGrid.IsEnabled = OctalRow.IsEnabled = !rec;
        BitsGrid.Opacity = OctalRow.Opacity = rec ? 0.45 : 1.0;
        // "Folders only" disables the file mode field and "files only" disables the folder mode
        // field, matching which modes BuildRequest reads.
        FileModeBox.IsEnabled = RecDirs.IsChecked != true;
        DirModeBox.IsEnabled = RecFiles.IsChecked != true;
        UpdateWarning();
    }

    /// <summary>
    /// Çözümlenmiş istek, geçersizse okunabilir hata. Tekli modda sekizlik alan doğrulanır, mod
    /// bit gridinden alınır; özyinelemeli modda seçilen kapsama göre dosya/klasör sekizliği.
    /// </summary>
    internal ChmodRequest? BuildRequest(out string? error)
    {
        error = null;
        if (RecursiveBox.IsChecked != true)
        {
            string t = OctalBox.Text.Trim();
            if (t.Length is < 3 or > 4 || !t.All(c => c is >= '0' and <= '7'))
            {
                error = L10n.T("Sekizlik izin üç basamaklı olmalı, her basamak 0–7 (ör. 644, 755).");
                return null;
            }
            // The octal text is only validated here; the mode itself comes from the boxes, which
            // Octal_Changed keeps in step with valid text.
            return ChmodRequest.Single(ReadBoxes());
        }
        // A mode left null means that kind of entry is not changed: RecDirs skips the file mode
        // and RecFiles skips the folder mode.
        int? fileMode = null, dirMode = null;
        if (RecDirs.IsChecked != true)
        {
            fileMode = PermissionBits.Parse(FileModeBox.Text);
            if (fileMode == null) { error = L10n.T("Dosya izni üç basamaklı sekizli olmalı (ör. 644)."); return null; }
        }
        if (RecFiles.IsChecked != true)
        {
            dirMode = PermissionBits.Parse(DirModeBox.Text);
            if (dirMode == null) { error = L10n.T("Klasör izni üç basamaklı sekizli olmalı (ör. 755)."); return null; }
        }
        return new ChmodRequest(fileMode, dirMode, true);
    }

    void UpdateWarning()
    {
        // Change handlers can fire while the window is still being built, before these elements or
        // _rows exist.
        if (WarnText == null || FileModeBox == null || DirModeBox == null || _rows == null) return;
        var req = BuildRequest(out string? error);
        string? shown = error;
        if (req != null)
        {
            var warns = new List<string>();
            if (req.Recursive)
            {
                if (req.FileMode is { } fm && PermissionBits.Warning(fm, false) is { } w1)
                    warns.Add(L10n.T("Dosyalar: ") + w1);
                if (req.DirMode is { } dm && PermissionBits.Warning(dm, true) is { } w2)
                    warns.Add(L10n.T("Klasörler: ") + w2);
            }
            else
            {
                bool allDirs = _rows.All(r => r.IsDirectory);
                // In single mode the request carries its mode in FileMode. The directory form of
                // the warning is used only when every selected row is a folder.
                if (PermissionBits.Warning(req.FileMode!.Value, allDirs) is { } w) warns.Add(w);
            }
            shown = warns.Count == 0 ? null : string.Join("\n", warns);
        }
        WarnText.Text = shown ?? "";
        WarnText.Visibility = shown == null ? Visibility.Collapsed : Visibility.Visible;
        // Geçersiz girdide Uygula düğmesi devre dışı.
        if (OkBtn != null) OkBtn.IsEnabled = req != null;
    }

    async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        var req = BuildRequest(out string? bad);
        if (req == null)
        {
            WarnText.Text = bad ?? "";
            WarnText.Visibility = Visibility.Visible;
            return;
        }
        // Geri alınamaz özyinelemeli değişiklikte onay sorulur (uyarı metni eklenir).
        if (req.Recursive)
        {
            var dirs = _rows.Where(r => r.IsDirectory).ToList();
            string what = string.Join(", ",
                new[]
                {
                    req.FileMode is { } f ? L10n.T("dosyalar") + " " + PermissionBits.ToOctal(f) : null,
                    req.DirMode is { } d ? L10n.T("klasörler") + " " + PermissionBits.ToOctal(d) : null
                }.Where(x => x != null));
            string msg = string.Format(
                L10n.T("{0} klasör ve ALTINDAKİ HER ŞEY için izin değişecek: {1}.\n\nBu işlem geri alınamaz (eski izinler saklanmaz). Devam edilsin mi?"),
                dirs.Count, what);
            // Normalize is applied so that forms of the root path other than "/" also trigger the
            // extra root warning.
            if (dirs.Any(r => RemotePath.Normalize(r.FullPath) == "/"))
                msg = L10n.T("DİKKAT: kök klasör (/) seçili — sunucudaki erişebildiğiniz TÜM dosyaların izni değişecek.") + "\n\n" + msg;
            // Any warning already on screen is repeated in the confirmation text so it is seen
            // before agreeing.
            if (WarnText.Visibility == Visibility.Visible) msg += "\n\n" + L10n.T("UYARI:") + " " + WarnText.Text;
            if (GalnozoMessage.Show(this, msg, L10n.T("Özyinelemeli izin"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        }
        await RunAsync(req);
    }

    // Çalışırken CancelBtn Durdur olur; bitince Kapat olur ve diyalog sonuçla kapatılır.
    async Task RunAsync(ChmodRequest req)
    {
        _running = true;
        InputPanel.IsEnabled = false;
        OkBtn.Visibility = Visibility.Collapsed;
        CancelBtn.Content = L10n.T("Durdur");
        RunPanel.Visibility = Visibility.Visible;
        RunText.Text = L10n.T("Uygulanıyor…");
        // The registration ties this run to the session token. The linked source lets Stop and
        // Closing cancel just this run without cancelling the session.
        using var reg = BackgroundWork.Register(L10n.T("İzin değiştirme"), _sessionCt);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(reg.Token);
        var last = DateTime.MinValue;
        var progress = new Progress<ChmodProgress>(p =>
        {
            // Updates less than 100 ms apart are dropped unless Current is empty, so updates
            // without a current item always get through.
            if ((DateTime.UtcNow - last).TotalMilliseconds < 100 && p.Current.Length > 0) return;
            last = DateTime.UtcNow;
            RunText.Text = string.Format(L10n.T("{0} değişti, {1} hata, {2} atlandı"), p.Changed, p.Failed, p.Skipped)
                + (p.Current.Length > 0 ? " — " + p.Current : "");
        });
        // Parent-link rows and rows without a remote entry are not sent to the run.
        var entries = _rows.Where(r => r.Remote != null && !r.IsParent).Select(r => r.Remote!).ToList();
        ChmodResult result;
        try
        {
            result = await RemoteChmod.RunAsync(_client, entries, req, progress, _changed, _cts.Token);
        }
        catch (Exception ex)
        {
            result = new ChmodResult();
            result.Failed++;
            result.Errors.Add(SessionSecretMask.UserMessage(ex));
        }
        finally { _running = false; _cts?.Dispose(); _cts = null; }
        Result = result;
        RunBar.IsIndeterminate = false;
        RunBar.Value = RunBar.Maximum;
        RunText.Text = result.Summary();
        var issues = result.Errors.Select(x => "✗ " + x).Concat(result.SkippedNotes.Select(x => "– " + x)).ToList();
        if (issues.Count > 0)
        {
            // The error and skip lines are masked again as a whole before being shown.
            ErrorsBox.Text = SessionSecretMask.MaskAll(string.Join(Environment.NewLine, issues));
            ErrorsBox.Visibility = Visibility.Visible;
        }
        CancelBtn.IsEnabled = true;
        CancelBtn.Content = L10n.T("Kapat");
        CancelBtn.IsDefault = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While running, the button only requests cancellation and disables itself until RunAsync
        // finishes and turns it into Close.
        if (_running) { _cts?.Cancel(); CancelBtn.IsEnabled = false; RunText.Text = L10n.T("Durduruluyor…"); return; }
        // Result is set only after a run, so closing before any run reports false and closing
        // after a run reports true.
        DialogResult = Result != null;
    }
}
