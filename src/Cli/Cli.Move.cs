using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Cli;

/// <summary>Komut satırı arayüzü. GUI'siz Windows'ta (ör. Wine) obnotra.exe bunu çalıştırır.</summary>
public static partial class Cli
{
    /// <summary>
    /// mv — bir site içinde sunucu-içi taşıma / yeniden adlandırma:
    /// <code>obnotra mv sftp://host/eski/dosya.txt /hedef/klasor/</code> →
    /// <c>/hedef/klasor/dosya.txt</c>. Hedef tam adres olarak yazıldıysa (<c>ftp://host/yol</c>)
    /// kaynakla aynı siteye göre çözümlenir.
    ///
    /// Var olan hedef: --overwrite ask (varsayılan), skip ya da replace.
    /// - Üzerine yazarken var olan önce çöpe taşınır (çöp kutusu kapalıysa kenara alınır,
    ///   taşımadan sonra silinir); çöpe taşınamazsa HİÇBİR ŞEY DEĞİŞMEDİ denir.
    /// - Taşınanın hedefte göründüğü doğrulanır.
    /// - Çöpün içi taşınmaz; çöpü içeren klasör taşınmaz.
    /// Dönüş: 0 = taşındı / önizleme tamam / atlandı, 1 = onaylanmadı,
    /// 3 = taşıma ya da temizlik yarım kaldı.
    /// </summary>
    public static async Task<int> MvAsync(Args a, CancellationToken ct)
    {
        var (site, src) = ParseUrl(a.Need(1, "KAYNAK_ADRES"), a, 1);
        src = Nz(CleanRemote(src!, "mv"));
        RefuseRoot(src, "mv");
        // The value is lowercased, so "Replace" and "REPLACE" are accepted too.
        var policy = (a.Opt("--overwrite") ?? "ask").ToLowerInvariant();
        if (policy is not ("ask" or "skip" or "replace"))
            throw new UsageException(string.Format(L10n.T("--overwrite ask, skip ya da replace olmalı: {0}"), Clean(policy)));
        // replace, üzerine yazmayı önceden --yes ile onaylatır.
        if (policy == "replace")
            RequireYesUpfront(a, "mv --overwrite replace (var olan hedefin üzerine yazar)");
        var destRaw = a.Need(2, "HEDEF");
        string dest;
        bool destTrailingSlash = destRaw.EndsWith('/'); // hedef klasörün İÇİNE taşınır
        if (destRaw.Contains("://"))
        {
            // Tam adres: yol, kaynakla aynı sitedeki bir yola çözümlenir.
            if (!Uri.TryCreate(destRaw, UriKind.Absolute, out var du)
                || site.Protocol is Protocol.S3 or Protocol.WebDav
                || site.IsOAuthCloud)
                throw new UsageException(L10n.T("mv: hedef, kaynakla aynı sunucuda bir yol olmalı (ör. /yeni/yer); bu adres türünde tam adres yazılmaz."));
            dest = ParseUrlLite(destRaw, site, du);
        }
        else
            dest = destRaw;
        // This also applies to a path taken from a full URL, so relative targets are never passed
        // to the server.
        if (!dest.StartsWith('/'))
            throw new UsageException(L10n.T("mv: hedef yol '/' ile başlamalı (aynı sunucuda mutlak yol)."));
        dest = Nz(CleanRemote(dest, "mv hedef"));

        bool dryRun = a.Flag("--dry-run");
        bool recycle = RecycleConfig.For(site).Enabled; // taşınan hedef çöpe girer mi (silme politikasına uy)
        var trashRoot = RecycleBin.TrashRootFor(site);
        // Çöpün içinden ya da içine taşınmaz; çöpü içeren klasör de taşınmaz.
        if (RecycleBin.IsInTrash(trashRoot, src) || RecycleBin.IsInTrash(trashRoot, dest)
            || RecycleBin.ContainsTrash(trashRoot, src))
            throw new UsageException(L10n.T("mv: çöp klasörünün içine/dışına ya da çöpü içeren klasör taşınmaz (geri yükleme için uygulamadaki 'Çöp kutusu')."));

        IRemoteClient? client = null;
        try
        {
            client = await ConnectAsync(site, ct);
            // The snapshot is taken once, before the first write, and every later rename or remove
            // goes through it.
            var fence = FencedWrite.Snapshot(client);

            var entry = await FindEntryAsync(client, src, ct)
                        ?? throw new IOException(L10n.T("Kaynak uzakta bulunamadı: ") + Clean(src));
            // A link is handled as a file even if it points to a folder, so the self-nesting and
            // folder-overwrite rules do not apply to it.
            bool srcIsDir = entry.IsDirectory && !entry.IsLink;

            // Hedef önce çözülür; çakışma kararı son yola göre verilir.
            var probe = await ProbeAsync(client, dest, ct);
            RequireKnownTarget(probe, dest);
            var destEntry = probe.Entry;
            string finalPath;
            // A trailing slash asks for "into this folder" even when nothing exists there yet; the
            // null and non-folder checks below reject those cases.
            if (destTrailingSlash || (destEntry != null && destEntry.IsDirectory && !destEntry.IsLink))
            {
                // Var olan bir klasör = "içine taşı". Hedef klasör mevcut olmalı.
                if (destEntry == null)
                    throw new IOException(L10n.T("Hedef klasör yok: ") + Clean(dest));
                if (!destEntry.IsDirectory)
                    throw new IOException(L10n.T("Hedef klasör değil: ") + Clean(dest));
                finalPath = RemotePath.Combine(dest, RemotePath.Name(src));
                // The conflict decision must use the final path. The first probe only described
                // the folder, and "/x/" resolves to "/x/name".
                probe = await ProbeAsync(client, finalPath, ct);
                RequireKnownTarget(probe, finalPath);
                destEntry = probe.Entry;
            }
            else
                finalPath = dest;

            // An exact ordinal match is the only "same path" rejected here. The self-nesting check
            // below compares case-insensitively.
            if (string.Equals(finalPath, src, StringComparison.Ordinal))
                throw new IOException(L10n.T("Kaynak ve hedef aynı."));
            // This is checked again because finalPath can differ from dest once the source name is
            // appended.
            if (RecycleBin.IsInTrash(trashRoot, finalPath))
                throw new UsageException(L10n.T("mv: hedef çöp klasörünün içinde olamaz."));
            if (srcIsDir && RecycleBin.ContainsTrash(trashRoot, src))
                throw new UsageException(L10n.T("mv: çöpü içeren klasör taşınmaz."));

            // Klasör kendi içine (ya da alt klasörüne) taşınamaz.
            if (srcIsDir && (string.Equals(finalPath, src, StringComparison.OrdinalIgnoreCase)
                             || finalPath.StartsWith(src + "/", StringComparison.OrdinalIgnoreCase)))
                throw new IOException(L10n.T("Klasör kendi içine taşınamaz."));

            var parent = RemotePath.Parent(finalPath);
            RemoteEntry? parentEntry = null;
            // Any lookup failure except cancellation leaves parentEntry null, so an unreadable
            // parent is reported as missing.
            try { parentEntry = await FindEntryAsync(client, parent, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* üst doğrulanamadı → aşağıda "yok" sayılır */ }
            if (parentEntry == null || !parentEntry.IsDirectory)
                throw new IOException(L10n.T("Hedefin üst klasörü yok: ") + Clean(parent));

            if (destEntry != null)
            {
                // Var olan klasörün üzerine yazılmaz.
                if (destEntry.IsDirectory && !destEntry.IsLink)
                    throw new IOException(L10n.T("Hedefte aynı adlı klasör var; klasörün üzerine yazılmaz: ") + Clean(finalPath));
                // Kaynak klasörse var olan dosyanın üzerine yazılmaz.
                if (srcIsDir)
                    throw new IOException(L10n.T("Kaynak klasör, hedef ise dosya; üzerine yazılmaz: ") + Clean(finalPath));
                switch (policy)
                {
                    // "skip" returns 0 before the dry-run block, so a preview with an existing
                    // target prints only the skip line.
                    case "skip":
                        Out(string.Format(L10n.T("Atlandı (hedef var): {0}"), Clean(finalPath)));
                        return 0;
                    // This case comes before the dry-run cases, so "ask" with redirected input
                    // fails even under --dry-run instead of previewing.
                    case "ask" when Console.IsInputRedirected:
                        throw new UsageException(string.Format(L10n.T("mv: hedef zaten var ({0}); etkileşimsiz kipte --overwrite skip ya da replace (+ --yes) verin."), Clean(finalPath)));
                    // In dry-run neither "ask" nor "replace" matches a case, so the preview goes
                    // ahead without prompting.
                    case "ask" when !dryRun:
                    case "replace" when !dryRun: // önizleme soru sormaz
                        if (!ConfirmDestructive(a, string.Format(L10n.T("{0} üzerine yazılacak (eski dosya {1})."),
                            Clean(finalPath), recycle ? L10n.T("çöpe taşınır") : L10n.T("değiştirilir; bir hata olursa geri konur"))))
                        {
                            Log(LogLevel.Warn, L10n.T("Onaylanmadı; hiçbir şey değişmedi."));
                            return 1;
                        }
                        break;
                }
            }

            // Deneme kipi: ne taşınacağını gösterir, hiçbir şeyi değiştirmez.
            if (dryRun)
            {
                Out(Clean(src) + " → " + Clean(finalPath)
                    + (destEntry != null ? L10n.T("  (mevcut hedefin üzerine yazılır)") : ""));
                Out(L10n.T("Deneme kipi (--dry-run): hiçbir şey taşınmadı."));
                return 0;
            }

            // Üstüne yazma: önce var olanı çöpe taşı — çöpe taşıyamazsa hiçbir şey değişmez.
            // Çöp kutusu kapalıysa eski dosya sunucuda kenara alınır ve taşımadan sonra silinir.
            string? setAside = null;
            if (destEntry != null)
            {
                // The old target leaves finalPath before the move. If the recycle step fails, src
                // and finalPath are both untouched.
                if (recycle)
                {
                    var batch = RemoteRecycler.For(client, site, Log);
                    string batchId;
                    try { batchId = await batch.BeginBatchAsync(ct); }
                    catch (RecycleException cx) { throw new IOException(L10n.T("Çöp kutusu kullanılamadı, HİÇBİR ŞEY DEĞİŞMEDİ: ") + cx.Message); }
                    var rec = await batch.MoveAsync(batchId, finalPath, ct);
                    if (!rec.Moved)
                        throw new IOException(string.Format(L10n.T("Eski hedef çöpe taşınamadı, HİÇBİR ŞEY DEĞİŞMEDİ: {0}"), rec.Error));
                }
                else
                {
                    // The old target is set aside in the same parent folder, so both renames stay
                    // in one directory. The name is the prefix plus the first 12 hex digits of a
                    // GUID.
                    setAside = RemotePath.Combine(parent, ".obnotra-eski-" + Guid.NewGuid().ToString("N")[..12]);
                    await FencedAsync(client, fence, "/",
                        [finalPath, setAside], (f, ct) => f.RenameAsync(finalPath, setAside!, ct), ct);
                }
            }

            // If the move fails in the recycle case, the exception propagates and the old target
            // stays in the trash batch.
            try
            {
                await FencedAsync(client, fence, "/",
                    [src, finalPath], (f, ct) => f.RenameAsync(src, finalPath, ct), ct);
            }
            catch (Exception ex) when (setAside != null)
            {
                // Eski hedef kenarda kaldı; gerekirse elle geri konabilsin diye yollar yazılır.
                Log(LogLevel.Error, Clean(src) + ": " + ex.Message);
                Out(L10n.T("Taşıma yapılamadı; eski hedef kenara alınmış olarak duruyor (gerekirse elle geri koyun)."));
                Out(L10n.T("kenara alınan:") + " " + Clean(setAside));
                Out(L10n.T("asıl hedef:") + " " + Clean(finalPath));
                return 3;
            }

            // Eski hedef (kenara alınmış) artık gereksiz — boşa diskte durmasın.
            string? leftover = null;
            if (setAside != null)
            {
                // Cancellation still propagates. Any other removal failure keeps the move as done
                // and reports the leftover with exit code 3.
                try { await FencedAsync(client, fence, "/", [setAside], (f, ct) => f.DeleteFileAsync(setAside!, ct), ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception cx)
                {
                    leftover = setAside;
                    Log(LogLevel.Warn, string.Format(L10n.T("Eski hedef silinemedi ({0}): {1}"), Clean(setAside), cx.Message));
                }
            }

            // Taşınan hedefte görünmeden başarılı sayılmaz.
            _ = await FindEntryAsync(client, finalPath, ct)
                ?? throw new IOException(L10n.T("Taşıma doğrulanamadı: hedef listede yok: ") + Clean(finalPath));

            Out(Clean(src) + " → " + Clean(finalPath));
            if (leftover != null)
            {
                Out(string.Format(L10n.T("Eski hedefin kopyası sunucuda kaldı, elle silin: {0}"), Clean(leftover)));
                return 3; // taşıma olmuş, temizlik eksik kaldı — betik görebilsin
            }
            return 0;
        }
        finally
        {
            // The connection is disposed on every exit, including the early returns and exceptions
            // above.
            if (client is not null) await client.DisposeAsync();
        }
    }
}
