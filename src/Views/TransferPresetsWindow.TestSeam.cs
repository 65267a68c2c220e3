/*
 * Copies an edited preset form onto a TransferPreset and lists what blocks saving. Write leaves
 * the connection limit and either permission untouched when their text does not parse, so a
 * half-typed value never replaces a good one. Errors reports those same fields from the raw text,
 * and Perm decides validity for both.
 */
using System;
using System.Collections.Generic;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Aktarım ön ayar formunun arayüzden bağımsız yazma ve doğrulama yardımcıları.
/// </summary>
public static class TransferPresetForm
{
    public static void Write(TransferPreset p, string name, bool auto, string? siteMask, string? fileMask,
        string? type, string? conn, string? nameCase, string? filePerm, string? dirPerm,
        bool? safeFtp, bool? rules, bool? ts, bool? ignorePerm)
    {
        p.Name = name;
        p.AutoSelect = auto;
        p.SiteMask = string.IsNullOrWhiteSpace(siteMask) ? null : siteMask!.Trim();
        p.FileMask = string.IsNullOrWhiteSpace(fileMask) ? null : fileMask!.Trim();
        p.TransferType = OptionValues.Normalize(type, OptionValues.TransferType);
        // Blank text clears the limit. Text that is not a number or lies outside 1–32, such as
        // "40", keeps the previous value.
        if (string.IsNullOrWhiteSpace(conn)) p.MaxConnections = null;
        else if (int.TryParse(conn.Trim(), out var n) && n >= 1 && n <= 32) p.MaxConnections = n;
        p.NameCase = OptionValues.Normalize(nameCase, OptionValues.NameCase);
        if (Perm(filePerm, out var fp)) p.DefaultFilePerm = fp;
        if (Perm(dirPerm, out var dp)) p.DefaultDirPerm = dp;
        p.SafeUploadFtp = safeFtp;
        p.ApplyRenameRules = rules;
        p.PreserveUploadTimestamp = ts;
        p.IgnorePermErrors = ignorePerm;
    }

    public static bool Perm(string? text, out string? value)
    {
        var t = (text ?? "").Trim();
        value = null;
        // Blank text counts as valid with a null value, so an empty box clears the permission.
        if (t.Length == 0) return true;
        var perm = OptionValues.UploadPerm(t);
        if (perm == null) return false;
        // The low nine bits are written in octal and padded to three digits: 420 gives "644", and
        // 8 gives "010".
        value = Convert.ToString(perm.Value & 0x1ff, 8).PadLeft(3, '0');
        return true;
    }

    /// <summary>Kaydetmeden önce hata listesi: ön ayar doğrulaması, eşzamanlı aktarım sayısı ve izinler.</summary>
    public static List<string> Errors(List<TransferPreset> list, string? name, string? conn,
        string? filePerm, string? dirPerm, bool hasCurrent)
    {
        // The raw form text is checked again here because Write skips invalid values, so Validate
        // on the list never sees them.
        var errors = TransferPresets.Validate(list);
        if (hasCurrent)
        {
            if (!string.IsNullOrWhiteSpace(conn)
                && (!int.TryParse(conn.Trim(), out int n) || n < 1 || n > 32))
                errors.Add(string.Format(L10n.T("{0}: eşzamanlı aktarım 1–32 olmalı."), name));
            if (!Perm(filePerm, out _)) errors.Add(string.Format(L10n.T("{0}: dosya izni geçersiz (ör. 644)."), name));
            if (!Perm(dirPerm, out _)) errors.Add(string.Format(L10n.T("{0}: klasör izni geçersiz (ör. 755)."), name));
        }
        return errors;
    }
}
