/*
 * Edits three pages of the global options window. Shortcut rows record key chords and hand them to
 * TryAssign. SSH host certificate authorities and revoked key fingerprints are changed in the
 * pending lists _caPending and _revokedPending: LoadCa fills them with copies from Settings, and
 * nothing reaches Settings until SaveCa copies them back. Revoking a key also drops any pending
 * authority with the same fingerprint. On the Windows integration page, URL protocol registration
 * is written to the current-user registry at once. External commands stay in _ext until saved, and
 * _extLoading mutes the list and text handlers whenever the code itself changes the list or the
 * form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Importers;
using ObnoTra.Services.Remote;
using Microsoft.Win32;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow : Window
{
    // ---- Klavye kısayolları -------------------------------------------------
    private void Gesture_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only events from a control that resolves to a shortcut row are handled.
        if (RowOf(sender) is not ShortcutRow row) return;
        // WPF reports Alt chords as Key.System, and IME or dead-key input under its own codes, so
        // the real key is taken from the matching property.
        var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey : e.Key;
        // The Windows key is masked out, so Ctrl+Win+K is recorded as Ctrl+K.
        var mods = System.Windows.Input.Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt);
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            e.Handled = true;   // yalnız değiştirici tuşa basıldı — kayda geçme; düzenlemeyi sürdür
            return;
        }
        if (key == Key.Tab && mods is ModifierKeys.None or ModifierKeys.Shift) return;   // Tab / Shift+Tab odağı taşır
        // Every other key is consumed here, so it is not also typed into the box or handled by the
        // window.
        e.Handled = true;
        if (key == Key.Escape && mods == ModifierKeys.None) { ShortcutNote.Text = ""; return; }  // Esc: kayıt yapılmaz
        // Esc with any modifier, such as Shift+Esc, is recorded as a gesture like any other key.
        TryAssign(row, new Gesture(key, mods).ToString());
    }

    private void ShortcutReset_Click(object s, RoutedEventArgs e)
    {
        if (RowOf(s) is not { } row) return;
        // The scheme default goes through the same assignment path as a typed chord.
        TryAssign(row, row.SchemeGesture);
    }

    private void ShortcutClear_Click(object s, RoutedEventArgs e)
    {
        if (RowOf(s) is not { } row) return;
        ShortcutNote.Text = "";
        // Clearing sets an empty gesture directly, without TryAssign.
        row.Gesture = "";
    }

    private void ShortcutResetAll_Click(object s, RoutedEventArgs e)
    {
        // Writes every scheme gesture directly, with no per-row assignment check.
        foreach (var r in _scRows) r.Gesture = r.SchemeGesture;
        ShortcutNote.Text = "";
    }

    // ---- Sertifika yetkilileri -----------------------------------------------

    private void LoadCa(Settings s)
    {
        // A null list counts as empty. Null entries are dropped and each authority is cloned, so
        // edits here leave the Settings object untouched until SaveCa.
        _caPending = (s.SshCertAuthorities ?? []).Where(c => c is not null).Select(c => c.Clone()).ToList();
        _revokedPending = (s.SshRevokedKeys ?? []).ToList();
        RefreshCa();
    }

    private void SaveCa(Settings st)
    {
        st.SshCertAuthorities = _caPending.Select(c => c.Clone()).ToList();
        // Duplicate fingerprints are removed with ordinal comparison on save.
        st.SshRevokedKeys = _revokedPending.Distinct(StringComparer.Ordinal).ToList();
    }

    private void RefreshCa()
    {
        // Item1 of each flagged tuple is the authority, collected into a set for the per-row
        // checks below.
        var invalid = SshHostCa.InvalidScopes(_caPending).Select(x => x.Item1).ToHashSet();
        CaList.ItemsSource = _caPending.Select(c =>
        {
            string scope = invalid.Contains(c) ? $"⚠ {c.HostPatterns}" : c.HostPatterns;
            // An entry whose fingerprint cannot be computed still gets a row, with a placeholder
            // text.
            var fp = SshHostCa.Fingerprint(c) ?? L10n.T("bozuk kayıt");
            string note = invalid.Contains(c) ? L10n.T("geçersiz kapsam — yeniden tanımlayın") : c.Note ?? "";
            return new CaRow(scope, c.KeyType, fp, note, c);
        }).ToList();
        CaScopeWarn.Text = invalid.Count == 0 ? "" : string.Format(L10n.T(
            "Kapsamı bu sürümün kurallarına uymayan sertifika yetkilisi: {0}. Bunlar hiçbir sunucuya uygulanmıyor; silip doğru kapsamla (ör. *.sirket.com) yeniden ekleyin."), invalid.Count);
        CaScopeWarn.Visibility = invalid.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A fresh copy is bound on each refresh, so the list shows the pending state after every
        // change.
        RevokedList.ItemsSource = _revokedPending.ToList();
    }

    /// Kapsamı geniş bir yetkiliyi bilmeden yollamayalım — herhangi bir ad için yetki imzalatabilir.
    private bool ConfirmCa(SshCertAuthority ca, string fp) =>
        GalnozoMessage.Show(this, string.Format(L10n.T(
            "Bu sertifika yetkilisinin imzaladığı, aşağıdaki adlara verilmiş ve süresi içindeki SSH sunucu sertifikalarına SORULMADAN güvenilecek:\n\nKapsam: {0}\nTür: {1}\nSHA256:{2}\n\nParmak izini yetkilinin yöneticisinden aldığınız değerle karşılaştırdınız mı? Kaydet'e basınca geçerli olur."),
            ca.HostPatterns, ca.KeyType, fp), L10n.T("Sertifika yetkilisi ekle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void CaAdd_Click(object s, RoutedEventArgs e)
    {
        var key = InputDialog.Ask(this, L10n.T("Sertifika yetkilisi ekle"),
            L10n.T("CA genel anahtarı (ör. ssh-ed25519 AAAA… ca@sirket — ca.pub dosyasının içeriği):"));
        // A cancelled or blank entry ends the flow quietly.
        if (string.IsNullOrWhiteSpace(key)) return;
        if (!SshHostCa.TryParsePublicKey(key, out var type, out var blob, out var comment, out var why))
        {
            GalnozoMessage.Show(this, why!, L10n.T("Sertifika yetkilisi ekle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A successful parse yields a key blob. Its fingerprint drives both the revocation check
        // and the replacement of duplicates.
        var fp = SshHostCa.Fingerprint(blob)!;
        // A revoked key is refused outright instead of being added and then stripped again.
        if (_revokedPending.Contains(fp))
        {
            GalnozoMessage.Show(this, L10n.T("Bu anahtar iptal listesinde; önce iptal listesinden kaldırın."), L10n.T("Sertifika yetkilisi ekle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var patterns = InputDialog.Ask(this, L10n.T("Sertifika yetkilisi ekle"),
            L10n.T("Bu yetkili hangi sunucu adları için geçerli? Virgülle ayırın; * ve ? kullanılabilir, ! ile başlayan desen dışlar (ör. *.sirket.com,!yedek.sirket.com):"));
        // Only a cancelled dialog is null. An empty string still goes to ValidatePatterns.
        if (patterns is null) return;
        if (!SshHostCa.ValidatePatterns(patterns, out var why2)) { GalnozoMessage.Show(this, why2!, L10n.T("Sertifika yetkilisi ekle"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The key comment becomes the note, cut to 80 characters: a 100-character comment keeps
        // its first 80, and an empty one gives null.
        var ca = new SshCertAuthority
        {
            KeyType = type!, KeyBase64 = Convert.ToBase64String(blob),
            HostPatterns = patterns.Trim(),
            Note = comment.Length > 0 ? comment[..Math.Min(80, comment.Length)] : null,
            AddedUtc = DateTime.UtcNow,
        };
        // The user must confirm the scope and fingerprint before the authority joins the pending
        // list.
        if (!ConfirmCa(ca, fp)) return;
        // Same key with exactly the same trimmed pattern string replaces the older entry. The same
        // key with other patterns stays as a separate authority.
        _caPending.RemoveAll(c => SshHostCa.Fingerprint(c) == fp && c.HostPatterns == ca.HostPatterns);
        _caPending.Add(ca);
        RefreshCa();
        FooterInfo.Text = L10n.T("Sertifika yetkilisi eklendi — Kaydet ile kalıcı olur.");
    }

    private void CaImport_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "known_hosts", Filter = L10n.T("known_hosts|known_hosts*|Tümü|*.*") };
        try
        {
            // The dialog opens in the user's .ssh folder only when it exists. Any failure is
            // ignored because this is only a starting folder.
            var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            if (Directory.Exists(ssh)) dlg.InitialDirectory = ssh;
        }
        catch { }
        if (dlg.ShowDialog(this) != true) return;
        SshHostCa.KnownHostsCaResult result;
        // The read is capped at 4 * 1024 * 1024 = 4,194,304 bytes. Read or parse errors are shown
        // through SessionSecretMask.UserMessage and abort the import.
        try { result = SshHostCa.ParseKnownHosts(ImportText.ReadLimited(dlg.FileName, 4 * 1024 * 1024, true)); }
        catch (Exception ex) { GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), "known_hosts", MessageBoxButton.OK, MessageBoxImage.Error); return; }

        // Only fingerprints not already pending count as new revocations.
        var newRevoked = result.Revoked.Where(x => !_revokedPending.Contains(x)).ToList();
        // An authority is skipped if its fingerprint is revoked, whether in the pending list or in
        // this same file. It is also skipped if an identical fingerprint-and-pattern entry is
        // already pending.
        var newCa = result.Authorities.Where(a => !_revokedPending.Contains(a.Fingerprint) && !result.Revoked.Contains(a.Fingerprint)
            && !_caPending.Any(c => SshHostCa.Fingerprint(c) == a.Fingerprint && c.HostPatterns == a.Authority.HostPatterns)).ToList();
        // With nothing new, up to the first 10 skipped lines are shown to explain why.
        if (newCa.Count == 0 && newRevoked.Count == 0)
        {
            GalnozoMessage.Show(this, L10n.T("Dosyada eklenecek @cert-authority ya da @revoked satırı yok.") + (result.Skipped.Count == 0 ? "" : "\n\n" + string.Join("\n", result.Skipped.Take(10))), "known_hosts", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (newRevoked.Count > 0)
        {
            // Revocations are applied first and without asking. A pending authority with no
            // fingerprint is compared as an empty string.
            _revokedPending.AddRange(newRevoked);
            _caPending.RemoveAll(c => newRevoked.Contains(SshHostCa.Fingerprint(c) ?? ""));   // İptal listede olan yetkiliye güvenilemez
        }
        int added = 0;
        // Each authority is confirmed on its own. Declining one skips only that one, and added
        // counts just the accepted ones.
        foreach (var a in newCa)
        {
            if (!ConfirmCa(a.Authority, a.Fingerprint)) continue;
            // The added time is stamped when the user accepts it, not when the file was parsed.
            a.Authority.AddedUtc = DateTime.UtcNow;
            _caPending.Add(a.Authority);
            added++;
        }
        RefreshCa();
        // The revoked count covers all new revocations, even when every authority was declined.
        var msg = string.Format(L10n.T("{0} sertifika yetkilisi ve {1} iptal edilen anahtar eklendi — Kaydet ile kalıcı olur."), added, newRevoked.Count);
        if (result.Skipped.Count > 0) msg += " " + string.Format(L10n.T("{0} satır alınmadı."), result.Skipped.Count);
        FooterInfo.Text = msg;
    }

    private void CaRemove_Click(object s, RoutedEventArgs e)
    {
        // Each row holds the authority object itself, so exactly the selected entries are removed.
        foreach (var row in CaList.SelectedItems.Cast<CaRow>().ToList()) _caPending.Remove(row.Ca);
        RefreshCa();
    }

    private void RevokedAdd_Click(object s, RoutedEventArgs e)
    {
        var key = InputDialog.Ask(this, L10n.T("İptal edilen anahtar ekle"),
            L10n.T("Genel anahtar satırı (tür base64) ya da SHA256 parmak izi:"));
        if (string.IsNullOrWhiteSpace(key)) return;
        string? fp = null;
        var trimmed = key.Trim();
        // The optional 7-character "SHA256:" prefix is stripped before the fingerprint test.
        if (trimmed.StartsWith("SHA256:", StringComparison.Ordinal)) trimmed = trimmed[7..];
        // A SHA-256 digest is 32 bytes, which is 43 base64 characters without padding, so such a
        // string is taken as a fingerprint as it stands.
        if (Regex.IsMatch(trimmed, "^[A-Za-z0-9+/]{43}$")) fp = trimmed;
        else
        {
            // Otherwise the input is read as "type base64 [comment]", split into at most three
            // parts.
            var parts = trimmed.Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                try
                {
                    var blob = Convert.FromBase64String(parts[1]);
                    // The line is accepted only when the type inside the blob matches the typed
                    // type. A mismatch or bad base64 leaves fp null.
                    if (HostKeyTrust.BlobKeyType(blob) == parts[0])
                        fp = SshHostCa.Fingerprint(blob);
                }
                catch (FormatException) { }
            }
        }
        if (fp is null) { GalnozoMessage.Show(this, L10n.T("Tanınmadı: genel anahtar satırı ya da 43 karakterlik SHA256 parmak izi girin."), L10n.T("İptal edilen anahtar ekle"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The same fingerprint is never listed twice.
        if (!_revokedPending.Contains(fp)) _revokedPending.Add(fp);
        _caPending.RemoveAll(c => SshHostCa.Fingerprint(c) == fp);   // iptal edilen anahtar yetkili olarak kalmasın
        RefreshCa();
    }

    private void RevokedRemove_Click(object s, RoutedEventArgs e)
    {
        foreach (var fp in RevokedList.SelectedItems.Cast<string>().ToList()) _revokedPending.Remove(fp);
        RefreshCa();
    }

    // ---- Windows bütünleşmesi: tıkla-sürükle / dış komutlar ----------------

    private void LoadWindows(Settings s)
    {
        DragOutBox.IsChecked = s.DragOutToExplorer;
        DragStreamBox.IsChecked = s.DragOutStreamMode;
        // Called directly so the warning matches the loaded value whatever events setting
        // IsChecked raised.
        DragStream_Changed(DragStreamBox, new RoutedEventArgs());
        _ext = (s.ExternalCommands ?? []).Select(c => c.Clone()).ToList();
        // The flag keeps ExtList_Selected from running while the source is unbound and rebound.
        _extLoading = true;
        ExtList.ItemsSource = null;
        ExtList.ItemsSource = _ext;       // özgün statik koleksiyon gösterimde — ekle/sil Refresh ile izlenir
        _extLoading = false;
        // Selects the first command, or nothing when empty. The handler is then called explicitly
        // so the form is filled even when the index did not change.
        ExtList.SelectedIndex = _ext.Count > 0 ? 0 : -1;
        ExtList_Selected(ExtList, null!);
        RefreshUrlStatus();
    }

    private void SaveWindows(Settings st)
    {
        st.DragOutToExplorer = DragOutBox.IsChecked == true;
        st.DragOutStreamMode = DragStreamBox.IsChecked == true;
        // Validate returns null for a valid command. Invalid ones are dropped and the rest capped
        // at MaxCommands, and the footer reports how many were left out.
        var keep = _ext.Where(c => ExternalCommands.Validate(c, true) is null).Take(ExternalCommands.MaxCommands).ToList();
        if (keep.Count != _ext.Count)
            FooterInfo.Text = string.Format(L10n.T("{0} dış program komutu geçersiz olduğu için kaydedilmedi (Windows bütünleşmesi sayfasına bakın)."), _ext.Count - keep.Count);
        st.ExternalCommands = keep.Select(c => c.Clone()).ToList();
    }

    private void DragStream_Changed(object s, RoutedEventArgs e)
        => DragStreamWarn.Visibility = DragStreamBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void RefreshUrlStatus()
    {
        try
        {
            var hive = ShellRegistry.CurrentUser;
            var states = UrlProtocol.Schemes.Select(sc => UrlProtocol.Inspect(hive, sc)).ToList();
            // The box shows checked when any one scheme is registered to this program.
            UrlProtoBox.IsChecked = states.Any(x => x.Owner == UrlProtocol.Owner.Ours);
            UrlProtoStatus.Text = string.Join("   ·   ", states.Select(x =>
            {
                var who = x.Owner switch
                {
                    UrlProtocol.Owner.Ours => L10n.T("obnoTra"),
                    UrlProtocol.Owner.OtherUser or UrlProtocol.Owner.OtherMachine => L10n.T("başka program") + (x.Command is { } c ? $" ({Shorten(ShellSendMenu.ExeOf(c) ?? c)})" : ""),
                    _ => L10n.T("kayıtlı değil"),
                };
                // Each part reads as the scheme, then the owner, with a note when Windows holds a
                // default-app choice for it.
                return $"{x.Scheme}://  {who}" + (x.UserChoice ? " — " + L10n.T("Windows varsayılan uygulama seçimi var") : "");
            }));
        }
        catch (Exception ex) { UrlProtoStatus.Text = ex.Message; }
    }

    /// Uzun komutları kısaltır; sondaki ad/tırnak her zaman kalır.
    private static string Shorten(string s) => s.Length <= 60 ? s : "…" + s[^59..];

    private void UrlProto_Click(object s, RoutedEventArgs e)
    {
        var hive = ShellRegistry.CurrentUser;    // HKCU — yönetici gerekmez
        var exe = ShellIntegration.ExePath;
        try
        {
            if (UrlProtoBox.IsChecked == true)
            {
                foreach (var sc in UrlProtocol.Schemes)
                {
                    var st = UrlProtocol.Inspect(hive, sc);
                    // The user is asked only when another program owns the scheme. Declining skips
                    // that scheme, while schemes that are free or already ours are registered
                    // without a prompt.
                    if (st.Owner is UrlProtocol.Owner.OtherUser or UrlProtocol.Owner.OtherMachine &&
                        GalnozoMessage.Show(this, string.Format(L10n.T("{0}:// bağlantılarını şu an başka bir program açıyor:\n\n{1}\n\nobnoTra ile değiştirilsin mi? Eski kayıt yedeklenir; bu ayarı kapatınca geri yüklenebilir."), sc, st.Command ?? "?"), L10n.T("Bağlantı protokolleri"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        continue;
                    UrlProtocol.Register(hive, sc, exe);
                }
            }
            else
            {
                // Without any backup there is nothing to restore, so restore is true without a
                // prompt.
                var restore = !UrlProtocol.Schemes.Any(sc => UrlProtocol.Inspect(hive, sc).HasBackup) ||
                              GalnozoMessage.Show(this, L10n.T("Önceki program(lar)ın bağlantı kaydı geri yüklensin mi?"), L10n.T("Bağlantı protokolleri"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                foreach (var sc in UrlProtocol.Schemes) UrlProtocol.Unregister(hive, sc, restore);
            }
        }
        catch (Exception ex) { GalnozoMessage.Show(this, ex.Message, L10n.T("Bağlantı protokolleri"), MessageBoxButton.OK, MessageBoxImage.Error); }
        // The status is re-read even after an error, so the box matches the registry again.
        RefreshUrlStatus();
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    ExternalCommand? SelectedExt => ExtList.SelectedItem as ExternalCommand;

    // Ad düzenlenirken yenilenmez (odak kaybolmasın).
    private void ExtList_Selected(object s, SelectionChangedEventArgs e)
    {
        // Ignored while the code itself rebinds or refreshes the list.
        if (_extLoading) return;
        var c = SelectedExt;
        // The flag stops ExtField_Changed from writing these assignments back into the command.
        _extLoading = true;
        ExtName.Text = c?.Name ?? "";
        ExtProgram.Text = c?.Program ?? "";
        ExtArgs.Text = c?.Arguments ?? "";
        _extLoading = false;
        ExtForm.IsEnabled = c is not null;
        // Shows the validation message for the selected command, or nothing when it is valid.
        ExtWarn.Text = c is null ? "" : ExternalCommands.Validate(c, true) ?? "";
    }

    private void ExtField_Changed(object s, TextChangedEventArgs e)
    {
        // Name and program are trimmed; arguments are kept exactly as typed.
        if (_extLoading || SelectedExt is not { } c) return;
        c.Name = ExtName.Text.Trim();
        c.Program = ExtProgram.Text.Trim();
        c.Arguments = ExtArgs.Text;
        ExtWarn.Text = ExternalCommands.Validate(c, true) ?? "";
        if (s == ExtName)            // liste etiketini tazele
        {
            var sel = ExtList.SelectedIndex;
            _extLoading = true;      // Refresh seçimi sıfırlayıp imleci kaydırabiliyor — arayüzü oynatma
            ExtList.Items.Refresh();
            ExtList.SelectedIndex = sel;
            _extLoading = false;
        }
    }

    private void ExtAdd_Click(object s, RoutedEventArgs e)
    {
        // Adding stops silently once MaxCommands is reached.
        if (_ext.Count >= ExternalCommands.MaxCommands) return;
        // A new command starts with no program and "%1" as its arguments.
        var c = new ExternalCommand { Name = L10n.T("Yeni komut"), Program = "", Arguments = "%1" };
        _ext.Add(c);
        _extLoading = true;
        ExtList.Items.Refresh();
        _extLoading = false;
        // Selection happens after the flag is cleared, so ExtList_Selected fills the form for the
        // new command.
        ExtList.SelectedItem = c;
        ExtName.Focus();
        ExtName.SelectAll();
    }

    private void ExtRemove_Click(object s, RoutedEventArgs e)
    {
        if (SelectedExt is not { } c) return;
        _ext.Remove(c);
        _extLoading = true;
        ExtList.Items.Refresh();
        _extLoading = false;
        ExtList.SelectedIndex = _ext.Count > 0 ? 0 : -1;
        // Called explicitly so the form updates even when the index stays 0 or -1.
        ExtList_Selected(ExtList, null!);
    }
}
