/*
 * Reads and writes a site's SiteOptions overrides for the connection form, where a null property
 * means the global setting applies. Every setter goes through Update, which supplies an options
 * object when there is none, applies the change, and stores null again once no readable, writable
 * property holds a value. Data connection and transfer type are also mirrored into the site's Mode
 * and TransferType fields, and their readers fall back to those fields when the option is unset.
 * The remaining members are protocol predicates that decide which settings apply, and warning
 * checks.
 */
using System;
using ObnoTra.Models;

namespace ObnoTra.Views
{
    /// <summary>
    /// Logic of the per-site connection form: mutating a site's <see cref="SiteOptions"/>
    /// with the empty-is-null invariant, and the warning rules. Kept out of the
    /// code-behind so it is testable without WPF.
    /// </summary>
    public static class SiteConnForm
    {
        /// <summary>Shown when the MLSD/MLST warning applies.</summary>
        public const string MachineWarning = "'Machine' (MLST) sunucu türü, sunucu MLST/MLSD bilmiyorsa liste hatasına yol açabilir; sorun olursa 'Otomatik'e dönün.";

        /// <summary>Shown for NLST.</summary>
        public const string NlstWarning = "NLST yalnız adları getirir: boyut ve tarih bilinmez. Eşitleme ve boyut/tarih süzgeci bu dosyaları 'bilinmiyor' sayar.";

        /// <summary>Shown for Active.</summary>
        public const string ActiveWarning = "Aktif kipte veri bağlantısının kaynağı doğrulanamaz; güvenilmeyen ağlarda Pasif kipi kullanın.";

        /// <summary>Shown as a note on the form.</summary>
        public const string ReconnectNote = "Veri bağlantısı, IP tercihi, saat ve sunucu türü değişiklikleri sunucuya yeniden bağlanınca geçerli olur.";

        /// <summary>
        /// Mutates the site's overrides and stores null when none remain.
        /// </summary>
        public static void Update(Site site, System.Action<SiteOptions> change)
        {
            // A missing options object is replaced by a fresh one, so change always receives a
            // non-null target.
            var o = site.Options ?? new SiteOptions();
            change(o);
            // Collapsing to null keeps a site with no overrides free of an empty options object.
            site.Options = IsEmpty(o) ? null : o;
        }

        /// <summary>
        /// Properties that cannot be both read and written are skipped. Any non-null value,
        /// including false or 0, counts as an override.
        /// </summary>
        private static bool IsEmpty(SiteOptions o)
        {
            foreach (var p in typeof(SiteOptions).GetProperties())
            {
                if (!p.CanRead || !p.CanWrite) continue;
                if (p.GetValue(o) != null) return false;
            }
            return true;
        }

        /// <summary>Effective values with the site's own options ignored.</summary>
        public static EffectiveSiteOptions Global()
            => SiteOptions.Effective(null, App.Settings);

        /// <summary>
        /// IpApplies adds S3 and WebDav to these three FTP variants, and ParentApplies adds Sftp.
        /// </summary>
        public static bool IsFtp(Protocol p) => p is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit;

        public static bool IpApplies(Protocol p) => IsFtp(p) || p is Protocol.S3 or Protocol.WebDav;

        public static bool ParentApplies(Protocol p) => IsFtp(p) || p == Protocol.Sftp;

        /// <summary>Stored value of a site's own data-connection override (null = take global).</summary>
        public static string? SiteDataConnection(Site s)
        {
            // When no override is stored but the site's Mode is Active, "Active" is reported so
            // that the form reflects the Mode field.
            var v = OptionValues.Normalize(s.Options?.DataConnection, OptionValues.DataConnection);
            if (v == null && s.Mode == ConnectionMode.Active) v = "Active";
            return v;
        }

        public static void SetDataConnection(Site s, string? value)
        {
            value = OptionValues.Normalize(value, OptionValues.DataConnection);
            Update(s, o => o.DataConnection = value);
            // Mode becomes Active for "Active" or "Eprt" and Passive for anything else, including
            // null, so clearing the override also resets Mode to Passive.
            s.Mode = value is "Active" or "Eprt" ? ConnectionMode.Active : ConnectionMode.Passive;
        }

        public static string? SiteTransferType(Site s)
        {
            var v = OptionValues.Normalize(s.Options?.TransferType, OptionValues.TransferType);
            // With no override, the site's own TransferType is reported only when it is Ascii or
            // Binary; any other mode yields null.
            if (v == null && s.TransferType is not (TransferMode.Ascii or TransferMode.Binary))
                v = null;
            else if (v == null)
                v = s.TransferType.ToString();
            return v;
        }

        public static void SetTransferType(Site s, string? value)
        {
            value = OptionValues.Normalize(value, OptionValues.TransferType);
            Update(s, o => o.TransferType = value);
            // Null or any unrecognized value maps to Auto, keeping the legacy field in step with
            // the override.
            s.TransferType = value switch
            {
                "Ascii" => TransferMode.Ascii,
                "Binary" => TransferMode.Binary,
                _ => TransferMode.Auto
            };
        }

        public static string TransferName(TransferMode m) => m switch
        {
            TransferMode.Ascii => "Ascii",
            TransferMode.Binary => "Binary",
            _ => "Auto"
        };

        public static string ServerType(Site s)
            => OptionValues.Normalize(s.Options?.ServerType, OptionValues.ServerType) ?? "Auto";

        public static void SetServerType(Site s, string? value)
        {
            var v = OptionValues.Normalize(value, OptionValues.ServerType);
            // "Auto" is stored as null, so choosing Auto removes the override instead of recording
            // it.
            Update(s, o => o.ServerType = v is null or "Auto" ? null : v);
        }

        /// <summary>
        /// Off is stored as null, not false, so a site can only force this on; unchecking returns
        /// to the global value.
        /// </summary>
        public static void SetListingsServerLocal(Site s, bool on)
            => Update(s, o => o.ListingsServerLocal = on ? true : null);

        public static void SetAutoTimeZone(Site s, bool on)
            => Update(s, o => o.AutoTimeZone = on ? true : null);

        // Listing: null per field means the global value applies.

        public static bool ListIsGlobal(Site s) =>
            s.Options is not { } o || (o.UseNlst == null && o.ForceList == null && o.ShowHidden == null);

        /// <summary>
        /// The three listing flags are treated as one group: ListIsGlobal is true only when all
        /// three are null.
        /// </summary>
        public static void SetListGlobal(Site s)
            => Update(s, o => { o.UseNlst = null; o.ForceList = null; o.ShowHidden = null; });

        /// <summary>
        /// All three are stored, false included, so each one then overrides its global value.
        /// </summary>
        public static void SetList(Site s, bool nlst, bool forceList, bool hidden)
            => Update(s, o =>
            {
                o.UseNlst = nlst;
                o.ForceList = forceList;
                o.ShowHidden = hidden;
            });

        /// <summary>
        /// These store the bool as given, so even false creates an override.
        /// </summary>
        public static void SetUseNlst(Site s, bool on) => Update(s, o => o.UseNlst = on);
        public static void SetForceList(Site s, bool on) => Update(s, o => o.ForceList = on);
        public static void SetShowHidden(Site s, bool on) => Update(s, o => o.ShowHidden = on);

        // ── Reconnect ──

        public static bool RetryIsGlobal(Site s) =>
            s.Options is not { } o || (o.RetryAttempts == null && o.RetryDelaySec == null);

        /// <summary>
        /// Attempts and delay form one group, as with the listing flags.
        /// </summary>
        public static void SetRetryGlobal(Site s)
            => Update(s, o => { o.RetryAttempts = null; o.RetryDelaySec = null; });

        public static void SetRetry(Site s, int attempts, int delaySec)
            => Update(s, o =>
            {
                // Example: 50 attempts is stored as 20, and a delay of -5 is stored as 0.
                o.RetryAttempts = System.Math.Clamp(attempts, 0, 20);
                o.RetryDelaySec = System.Math.Clamp(delaySec, 0, 300);
            });

        public static void SetRetryAttempts(Site s, int attempts)
            => Update(s, o => o.RetryAttempts = System.Math.Clamp(attempts, 0, 20));

        public static void SetRetryDelay(Site s, int delaySec)
            => Update(s, o => o.RetryDelaySec = System.Math.Clamp(delaySec, 0, 300));

        /// <summary>Null when the text does not parse.</summary>
        public static int? ParseBounded(string? text, int max)
            => int.TryParse(text?.Trim(), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var v)
               ? System.Math.Clamp(v, 0, max)
               : null;

        // ── Address family / parent mode ──

        public static string? SiteAddressFamily(Site s)
            => OptionValues.Normalize(s.Options?.AddressFamily, OptionValues.AddressFamily);

        /// <summary>
        /// The value is normalized before storing; a null result removes the override.
        /// </summary>
        public static void SetAddressFamily(Site s, string? v)
        {
            var n = OptionValues.Normalize(v, OptionValues.AddressFamily);
            Update(s, o => o.AddressFamily = n);
        }

        public static string? SiteParentMode(Site s)
            => OptionValues.Normalize(s.Options?.ParentMode, OptionValues.ParentMode);

        /// <summary>
        /// Normalized like the address family, with null meaning the global value.
        /// </summary>
        public static void SetParentMode(Site s, string? v)
        {
            var n = OptionValues.Normalize(v, OptionValues.ParentMode);
            Update(s, o => o.ParentMode = n);
        }

        public static bool NeedsActiveWarning(Protocol p, string? dataConnection)
            => OptionValues.NeedsActiveWarning(p, dataConnection);

        /// <summary>
        /// A case-insensitive match on "Machine"; null returns false.
        /// </summary>
        public static bool NeedsMachineWarning(string? serverType)
            => string.Equals(serverType, "Machine", StringComparison.OrdinalIgnoreCase);
    }
}
