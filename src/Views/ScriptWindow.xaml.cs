/*
 * Provides the window for editing, storing, checking and running scripts. Scripts come from
 * ScriptStore and are listed in ScriptList. Selecting one loads its text, and Save writes the name
 * and text back and then reselects the script by name. A _dirty flag, set by any edit, puts a
 * confirmation in front of switching scripts and closing the window. Run parses the text first and
 * then hands the program to ScriptRunner with a token that Stop and closing both cancel, while
 * _running blocks a second run.
 */
using System.Linq;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Scripting;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTra.Views;

/// <summary>
/// Scripting Studio — scripts are stored as data, never executed
/// except through the deliberate Run button.
/// </summary>
public partial class ScriptWindow : Window
{
    /// <summary>
    /// The script whose text is in the editor. It is null for a new, generated or just-deleted
    /// script, so a reverted selection then clears the list selection.
    /// </summary>
    private SavedScript? _current;
    /// <summary>
    /// Exists only while a run is in progress. Stop and closing cancel it, and it is disposed and
    /// nulled when the run ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _running;
    private bool _dirty;
    /// <summary>
    /// Set while the list selection is being put back, so the SelectionChanged raised by that
    /// assignment is ignored instead of prompting again.
    /// </summary>
    private bool _revertingSelection;

    public ScriptWindow() : this(null, null) { }

    /// <summary>
    /// <paramref name="initialText"/> opens the editor on a concrete script.
    /// Nothing is saved or run; the user reviews and does that.
    /// </summary>
    public ScriptWindow(string? initialText, string? suggestedName)
    {
        InitializeComponent();
        L10n.Apply(this);
        // Fills the list without selecting anything, so the editor starts empty unless initialText
        // is given.
        Reload(null);

        // These assignments happen before the TextChanged handlers are attached below, so they do
        // not mark the window dirty by themselves.
        if (initialText != null)
        {
            _current = null;
            ScriptList.SelectedItem = null;
            NameBox.Text = suggestedName ?? "makro";
            Editor.Text = initialText;
        }

        // From here on any edit to the text or the name marks the script as unsaved.
        Editor.TextChanged += (_, _) => _dirty = true;
        NameBox.TextChanged += (_, _) => _dirty = true;

        // Only a GENERATED script is dirty from the start; a saved one opens clean.
        _dirty = initialText != null;

        CloseBtn.Click += (_, _) => Close(); // IsCancel closes only a dialog; this window opens modeless
        Closing += (_, e) =>
        {
            // A running script blocks closing: the first close request only cancels it, and the
            // user has to close again after the run ends.
            if (_running) { e.Cancel = true; _cts?.Cancel(); Status(L10n.T("Betik durduruluyor; bitince kapatabilirsiniz.")); return; }
            // "Unsaved changes" confirmation.
            if (_dirty && GalnozoMessage.Show(this, L10n.T("Kaydedilmemiş değişiklik var. Yine de kapatılsın mı?"), L10n.T("Betikler"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true;
        };
    }

    /// <summary>
    /// ItemsSource is replaced with a fresh list, so the selection is found by name rather than by
    /// reference. Matching ignores case, and nothing is selected when no name matches.
    /// </summary>
    private void Reload(string? selectName)
    {
        var items = ScriptStore.List();
        ScriptList.ItemsSource = items;
        if (selectName != null) ScriptList.SelectedItem = items.FirstOrDefault(s => string.Equals(s.Name, selectName, StringComparison.OrdinalIgnoreCase));
    }

    private void Status(string s) => StatusText.Text = s;
    /// <summary>
    /// Every log line passes through SessionSecretMask.MaskAll before it reaches the log box, which
    /// then scrolls to show it.
    /// </summary>
    private void AppendLog(string s) { LogBox.AppendText(SessionSecretMask.MaskAll(s) + Environment.NewLine); LogBox.ScrollToEnd(); }

    private void ScriptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_revertingSelection) return;
        if (ScriptList.SelectedItem is not SavedScript s) return;
        // Declining restores the previous selection, which is _current, or no selection when the
        // editor holds an unsaved new script.
        if (_dirty && GalnozoMessage.Show(this, L10n.T("Kaydedilmemiş değişiklik var. Yine de değiştirilsin mi?"), L10n.T("Betikler"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            _revertingSelection = true;
            try { ScriptList.SelectedItem = _current; } finally { _revertingSelection = false; }
            return;
        }
        try
        {
            _current = s;
            NameBox.Text = s.Name;
            Editor.Text = ScriptStore.Read(s);
            // The NameBox and Editor assignments above raised TextChanged and set _dirty, so it is
            // cleared only after the load.
            _dirty = false;
            Status("");
        }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Betik okunamadı"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        _current = null;
        // SelectionChanged then sees no SavedScript and returns without loading anything.
        ScriptList.SelectedItem = null;
        NameBox.Text = L10n.T("yeni-betik");
        // The template's line endings are normalised to CRLF whatever line endings the source file
        // uses.
        Editor.Text = """
            # Örnek: her 'demo' ile başlayan sitede bir dosya yükle
            # Komut listesi için "Komutlar" düğmesine basın.

            foreach-site "demo*"
              log "İşleniyor: $site"
              cd /public_html
              # put "C:\yol\robots.txt"
            end
            """.ReplaceLineEndings("\r\n");
        // Marked unsaved so that closing or switching scripts asks for confirmation before the
        // template is lost.
        _dirty = true;
        Status(L10n.T("Yeni betik — kaydetmeyi unutmayın."));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var saved = ScriptStore.Save(NameBox.Text, Editor.Text);
            _current = saved;
            // Cleared before Reload, so the SelectionChanged raised when the saved script is
            // reselected loads it without an unsaved-changes prompt.
            _dirty = false;
            Reload(saved.Name);
            Status(string.Format(L10n.T("Kaydedildi: {0}.galnozo"), saved.Name));
        }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptList.SelectedItem is not SavedScript s) return;
        if (GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" betiği silinsin mi?"), s.Name), L10n.T("Sil"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            ScriptStore.Delete(s);
            // Clearing the editor and the name raises TextChanged, so _dirty is reset after them.
            _current = null; Editor.Text = ""; NameBox.Text = ""; _dirty = false;
            Reload(null);
            Status(L10n.T("Silindi."));
        }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Silinemedi"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        var program = ScriptParser.Parse(Editor.Text);
        LogBox.Clear();
        if (program.Ok) { AppendLog(string.Format(L10n.T("Söz dizimi doğru — {0} komut."), program.Commands.Count)); Status(L10n.T("Söz dizimi doğru.")); return; }
        foreach (var err in program.Errors) AppendLog(string.Format(L10n.T("Satır {0}: {1}"), err.Line, err.Message));
        Status(string.Format(L10n.T("{0} söz dizimi hatası."), program.Errors.Count));
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // Two localized blocks are joined by a blank line. Each is normalised to LF before lookup,
        // so the key passed to L10n.T does not depend on the source file's line endings.
        LogBox.Text = L10n.T("""
            obnoTra betik dili — komut listesi

            Değişken ve günlük
              set <ad> "<değer>"        değişken tanımla
              log "<mesaj>"             günlüğe yaz
              wait <saniye>             1–3600 sn bekle

            Bağlantı
              site "<Site Adı>"         kayıtlı siteye bağlan (parola/anahtar Site Yöneticisi'nden)
              disconnect                bağlantıyı kapat
              foreach-site "<maske>"    eşleşen her sitede bloğu çalıştır (ör. "demo*")
                ...
              end

            Klasör
              lcd "<yerel yol>"         yerel çalışma klasörü
              cd <uzak yol>             uzak çalışma klasörü
              mkdir <uzak yol>          uzak klasör oluştur

            Dosya
              put "<yerel>" ["<uzak>"]  dosya yükle
              get "<uzak>" ["<yerel>"]  dosya indir
              mput "<maske>"            yerel klasörden eşleşenleri yükle
              mget "<maske>"            uzak klasörden eşleşenleri indir
              rename "<eski>" "<yeni>"  yeniden adlandır (hedef varsa hata)
              chmod <644> "<uzak>"      izin ayarla
              delete "<uzak>"           dosya sil
              rmdir "<uzak>"            BOŞ klasör sil (dolu ise hata)
              deltree "<uzak>" --onayla klasörü içeriğiyle sil (onay bayrağı ZORUNLU)

            Eşitleme
              compare-mode size|time|hash   değişiklik ölçütü (varsayılan: time)
                size = yalnız boyut (hızlı, aynı boyutta değişeni kaçırır)
                time = boyut + tarih (rsync'in varsayılanı, önerilen)
                hash = içerik sağlaması (kesin; boyutu aynı dosyalar için indirme gerekebilir)
              sync upload [mirror]      yerel → uzak
              sync download [mirror]    uzak → yerel
              (mirror: kaynakta olmayanı hedeften siler; kaynak boşsa BETİK DURUR)

            OpenPGP (yerel dosya üzerinde; aktarımdan önce/sonra)
              pgp-encrypt "<girdi>" "<çıktı>" "<genel anahtar>"
              pgp-decrypt "<girdi>" "<çıktı>" "<özel anahtar>" "<parola>"
              (çıktı .asc ile biterse ASCII zırhlı üretilir. Parola günlüğe yazılmaz —
               ama betik dosyasına düz yazarsanız orada durur: betiği korumak sizin sorumluluğunuzda.)

            Koşul ve hata
              exists "<uzak>"           sonucu $sonuc değişkenine yazar
              require-exists "<uzak>"   yoksa betik durur
              if exists "<uzak>" ... end
              if not-exists "<uzak>" ... end
              if $ad == "değer" ... end     (!= de olur)
              fail-on-error on|off      varsayılan on

            Yerleşik değişkenler
              ${tarih} ${saat} ${site} ${sitehost} ${uzakyol} ${yerelyol}

            Yorum satırı: # veya //

            GÜVENLİK: Bu dilde kabuk komutu, kod değerlendirme (eval) veya program başlatma YOKTUR.
            Betik yalnız yukarıdaki dosya işlemlerini yapabilir.
            """.ReplaceLineEndings("\n")) + "\n\n" + L10n.T("""
            Eşitleme (2.30)
              sync upload timestamps    yalnız uzak TARİHLERİ yerelinkine çek (veri aktarılmaz, silinmez)
              sync download timestamps  yalnız yerel tarihleri uzağınkine çek
              (iki tarafta da olan, boyutu aynı ama tarihi farklı dosyalar; compare-mode hash ise yalnız
               içeriği aynı olanlar. FTP'de sunucu MFMT desteklemeli.)
            """.ReplaceLineEndings("\n"));
        // Scrolls to the top so the list is shown from its first line.
        LogBox.ScrollToHome();
        Status(L10n.T("Komut listesi aşağıda."));
    }

    /// <summary>
    /// With no run in progress _cts is null, so only the status text changes.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); Status(L10n.T("Durduruluyor...")); }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second run, since Run stays clickable until the controls are disabled
        // below.
        if (_running) return;
        // Parsed again from the current editor text, so a syntax error stops the run before any
        // command executes.
        var program = ScriptParser.Parse(Editor.Text);
        LogBox.Clear();
        if (!program.Ok)
        {
            foreach (var err in program.Errors) AppendLog(string.Format(L10n.T("Satır {0}: {1}"), err.Line, err.Message));
            Status(L10n.T("Söz dizimi hatası — çalıştırılmadı."));
            return;
        }

        _running = true;
        // The list is disabled so the loaded script cannot be switched while it runs, and Stop is
        // the only run control left enabled.
        RunBtn.IsEnabled = false; CheckBtn.IsEnabled = false; ScriptList.IsEnabled = false;
        StopBtn.IsEnabled = true;
        _cts = new CancellationTokenSource();
        Status(L10n.T("Çalışıyor..."));

        try
        {
            // The run is registered under the script's name with this window's token, and the
            // runner receives work.Token. The registration is disposed when the try block exits,
            // whether the run finished or threw.
            using var work = BackgroundWork.Register("Betik: " + NameBox.Text, _cts.Token);
            // The runner's log callback is queued onto the UI thread with Dispatcher.BeginInvoke
            // and stamped with invariant-culture time, so a message at 14:05:09 becomes "14:05:09
            // [lvl] msg".
            var runner = new ScriptRunner(App.Sites, (lvl, msg) =>
                Dispatcher.BeginInvoke(() => AppendLog(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " [" + lvl + "] " + msg)));
            var outcome = await runner.RunAsync(program, work.Token);
            // The await resumes on the UI thread, so the status can be set directly.
            Status(outcome.Summary);
        }
        catch (Exception ex) { AppendLog("HATA: " + SessionSecretMask.UserMessage(ex)); Status(L10n.T("Betik hata ile bitti.")); }
        finally
        {
            _running = false;
            // Nulled so that a later Stop or close request has nothing to cancel.
            _cts?.Dispose(); _cts = null;
            RunBtn.IsEnabled = true; CheckBtn.IsEnabled = true; ScriptList.IsEnabled = true;
            StopBtn.IsEnabled = false;
        }
    }
}
