using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Ana parolanın kurulması, değiştirilmesi, kilidinin açılması ve kaldırılması. Anahtarın kendisi
/// <see cref="Secrets"/>'tadır; burası anahtar değişince saklanan her sırrı (site, ayar, görev ve
/// bulut token kayıtları) yeni kipte yeniden şifreler ve tuz/doğrulayıcıyı ayarlara yazar.
/// </summary>
public static class MasterPassword
{
    /// <summary>Yeni ana parolanın en az uzunluğu.</summary>
    public const int MinLength = 10;

    /// <summary>Yeniden şifrelenen ve çözülemediği için olduğu gibi bırakılan sır sayıları.</summary>
    public sealed record Result(int Reencrypted, int Skipped);

    public static bool IsEnabled => App.Settings.MasterPasswordEnabled;

    public static bool IsAcceptableNew(string? password) => password is { Length: >= MinLength };

    /// <summary>Doğru parolayla anahtarı bu oturum için açar.</summary>
    public static bool TryUnlock(string password)
        => IsEnabled && Secrets.Unlock(password, App.Settings.MasterPasswordSalt ?? "", App.Settings.MasterPasswordVerifier);

    /// <summary>Ana parolayı kurar ya da değiştirir (etkinse önce kilidi açık olmalı).</summary>
    public static Result Enable(string password)
    {
        if (!IsAcceptableNew(password)) throw new ArgumentException(string.Format(L10n.T("Parola en az {0} karakter olmalı."), MinLength));
        return Rekey(() =>
        {
            var (salt, verifier) = Secrets.SetMaster(password);
            App.Settings.MasterPasswordEnabled = true;
            App.Settings.MasterPasswordSalt = salt;
            App.Settings.MasterPasswordVerifier = verifier;
        });
    }

    /// <summary>Ana parolayı kaldırır: sırlar yeniden bu Windows hesabına bağlı (DPAPI) saklanır.</summary>
    public static Result Disable() => Rekey(() =>
    {
        Secrets.Lock();
        App.Settings.MasterPasswordEnabled = false;
        App.Settings.MasterPasswordSalt = null;
        App.Settings.MasterPasswordVerifier = "";
    });

    /// <summary>
    /// Every secret is opened under the old key first and sealed again after the switch. A value
    /// that does not open (a DPAPI value from another machine, or one sealed under a key long
    /// gone) is left exactly as it is and counted as skipped, never blanked.
    /// </summary>
    private static Result Rekey(Action switchKey)
    {
        int done = 0, skipped = 0;
        var open = new List<(SecretSlot Slot, string Plain)>();
        foreach (var slot in Slots())
        {
            var stored = slot.Get();
            if (string.IsNullOrEmpty(stored)) continue;
            if (Secrets.Unprotect(stored) is { } plain) open.Add((slot, plain));
            else skipped++;
        }
        var tokens = CloudTokenStore.TokenFiles().Select(f => (File: f, Rec: CloudTokenStore.ReadForMigration(f))).ToList();

        switchKey();

        foreach (var (slot, plain) in open) { slot.Set(Secrets.Protect(plain)); done++; }
        foreach (var (file, rec) in tokens)
        {
            if (rec is not { } r) continue;
            if (r.Plain is null) { skipped++; continue; }
            // A refresh in another process may have rotated the record meanwhile; its new token is
            // then still under the old protection, which ReprotectLeftover upgrades.
            if (CloudTokenStore.RewriteForMigration(file, r.Prev, r.Plain) || CloudTokenStore.ReprotectLeftover(file)) done++;
            else skipped++;
        }
        // Settings first: they carry the salt and verifier without which the rest cannot be read.
        App.Settings.Save();
        App.Sites.Save();
        App.Tasks.Save();
        return new Result(done, skipped);
    }

    private static IEnumerable<SecretSlot> Slots()
    {
        var st = App.Settings;
        yield return new SecretSlot(() => st.ProxyPassEnc, v => st.ProxyPassEnc = v);
        yield return new SecretSlot(() => st.GlobalClientCertPasswordProtected, v => st.GlobalClientCertPasswordProtected = v);
        foreach (var s in App.Sites.Root.AllSites())
        {
            yield return new SecretSlot(() => s.PasswordProtected, v => s.PasswordProtected = v!);
            yield return new SecretSlot(() => s.KeyPassphraseProtected, v => s.KeyPassphraseProtected = v!);
            yield return new SecretSlot(() => s.ClientCertPasswordProtected, v => s.ClientCertPasswordProtected = v!);
            foreach (var slot in SiteOptions.SecretSlots(s)) yield return slot;
        }
        foreach (var t in App.Tasks.Tasks)
            yield return new SecretSlot(() => t.VaultPasswordProtected, v => t.VaultPasswordProtected = v);
    }
}
