using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Services;

namespace ObnoTra.Models;

/// <summary>
/// Per-site overrides over the global <see cref="Settings"/> — Site
/// Manager's per-site option set. Every behavioural knob is <b>nullable</b>:
/// null means <i>inherit the global</i> (each site behaves exactly as before
/// this feature), a value is the override. The three top-level refs default
/// to null too, so sites.json written by an older build deserializes to
/// "everything inherited" with no needless save. Forward-compat: an extra or
/// mistyped key can never fail the whole load (<see cref="TolerantObjectConverter{T}"/>).
/// </summary>
[JsonConverter(typeof(TolerantObjectConverter<SiteOptions>))]
public sealed class SiteOptions
{
    public SiteFilter?        Filter            { get; set; }
    public SiteGateway?       GatewayLogin      { get; set; }
    public SiteProxy?         ProxyOverride     { get; set; }

    /// <summary>"Active" | "Passive" | null = inherit.</summary>
    public string?       DataConnection         { get; set; }
    /// <summary>"Unix" | "Windows" | null = inherit.</summary>
    public string?       ServerType             { get; set; }
    /// <summary>"Auto" | "Ascii" | "Binary" | null = inherit from the old Site.TransferType string.</summary>
    public string?       TransferType           { get; set; }
    public bool?         ListingsServerLocal    { get; set; }
    public bool?         AutoTimeZone           { get; set; }
    public bool?         UseNlst                { get; set; }
    public bool?         ForceList              { get; set; }
    public bool?         ShowHidden             { get; set; }
    public int?          RetryAttempts          { get; set; }
    public int?          RetryDelaySec          { get; set; }
    /// <summary>"Auto" | "V4" | "V6" | null = inherit.</summary>
    public string?       AddressFamily          { get; set; }
    /// <summary>"Logical" | "From" | "Anywhere" | null = inherit.</summary>
    public string?       ParentMode             { get; set; }
    public string?       OtpMode                { get; set; }
    /// <summary>Post-login commands sent at connect time.</summary>
    public List<string>? PostLoginCommands      { get; set; }
    /// <summary>DPAPI-protected ACCT value.</summary>
    public string?       AcctProtected          { get; set; }
    public bool?         HostCommand            { get; set; }
    /// <summary>UNIX upload permission for new files (FZ 0644). Null ⇒ inherit the global default.</summary>
    public string? DefaultFilePerm { get; set; }
    /// <summary>UNIX upload permission for new folders (FZ 0755). Null ⇒ inherit.</summary>
    public string? DefaultDirPerm { get; set; }
    public bool? IgnorePermErrors { get; set; }
    public string? NameCase { get; set; }
    public bool? ApplyRenameRules { get; set; }
    public bool? SafeUploadFtp { get; set; }
    /// <summary>"Auto" | "Posix" | "Deprecated" | null ⇒ inherit.</summary>
    public string? SftpPosixRename { get; set; }
    /// <summary>FZ fz3_webdav_enable_redirects (default off).</summary>
    public bool? WebDavCrossHostRedirect { get; set; }
    /// <summary>"Never" | "Always" | "KeepAlive" | null = inherit.</summary>
    public string? NavCache { get; set; }
    public bool? RecycleEnabled { get; set; }
    public bool? RecycleOnOverwrite { get; set; }
    public string? RecycleDir { get; set; }
    public int? RecycleRetentionDays { get; set; }
    public bool? ShellUploadMenu { get; set; }
    /// <summary>Transfer preset name; null ⇒ resolved from settings.</summary>
    public string? TransferPreset  { get; set; }
    /// <summary>In-memory pin that keeps an explicit preset choice alive across a protocol flip in Site Manager. Not persisted (internal, so the converter skips it).</summary>
    internal PresetPin? PinnedPreset { get; set; }

    /// <summary>Deep copy (Site Manager edits a copy so Cancel reverts).</summary>
    public SiteOptions Clone()
    {
        // MemberwiseClone copies scalars and strings but shares reference members, so each mutable
        // reference is replaced below; otherwise editing the copy would change the saved site even
        // after Cancel.
        var c = (SiteOptions)MemberwiseClone();
        c.Filter            = Filter?.Clone();
        c.GatewayLogin      = GatewayLogin?.Clone();
        c.ProxyOverride     = ProxyOverride?.Clone();
        // A new list, so adding a command in the editor copy leaves the original untouched; null
        // stays null so "inherit" survives the copy.
        c.PostLoginCommands = PostLoginCommands is null ? null : [.. PostLoginCommands];
        // A pin whose Preset is null is still a pin: Effective then resolves no preset at all
        // instead of asking settings, so the pin itself is kept even when empty.
        c.PinnedPreset      = PinnedPreset is null ? null : new PresetPin(PinnedPreset.Preset?.Clone());
        return c;
    }

    /// <summary>The site's connection-relevant settings with the global
    /// fallbacks resolved — transfers/connect read this, never the raw
    /// nullables (so a legacy site keeps its old behaviour).</summary>
    public static EffectiveSiteOptions Effective(Site site, Settings settings)
        => new(site, settings);

    /// <summary>Import sanitize: site settings are transplantable, live
    /// credentials are not — a site from elsewhere carries no
    /// gateway/proxy secret (strip, don't trust).</summary>
    public static bool SanitizeUntrusted(Site s)
        => SanitizeUntrusted(s, out _);

    /// <summary>Human-readable list of this site's credential-bearing /
    /// credential-routing settings an untrusted import must drop (gateway,
    /// per-site proxy, HOST command, OTP, jump server). Empty = nothing to
    /// lose. Pure: no mutation.</summary>
    public static List<string> CredentialRouteSettings(Site s)
    {
        var lost = new List<string>();
        var o = s.Options;
        if (o is not null)
        {
            // Only a Kind other than blank or "None" (any case) routes through a gateway; an empty
            // gateway object is not named as lost.
            if (o.GatewayLogin is { } g && !string.IsNullOrWhiteSpace(g.Kind) && !string.Equals(g.Kind, "None", StringComparison.OrdinalIgnoreCase))
                lost.Add(L10n.T("ağ geçidi"));
            // Any non-blank Mode counts, including "Global" or "None", since the override object
            // itself is dropped on import.
            if (o.ProxyOverride is not null && !string.IsNullOrWhiteSpace(o.ProxyOverride.Mode))
                lost.Add(L10n.T("siteye özel proxy"));
            if (o.HostCommand == true) lost.Add(L10n.T("HOST komutu (sanal konak)"));
            if (!string.IsNullOrWhiteSpace(o.OtpMode) && !string.Equals(o.OtpMode, "None", StringComparison.OrdinalIgnoreCase))
                lost.Add(L10n.T("tek kullanımlık parola (OTP)"));
        }
        // Guid.Empty is treated as no link.
        if (s.JumpSiteId is { } jump && jump != Guid.Empty) lost.Add(L10n.T("atlama sunucusu"));
        return lost;
    }

    /// <summary>Drop the stored password, force re-prompting for an anonymous
    /// login and record a localized notice naming the removed settings.</summary>
    public static void DropCredentials(Site s, System.Collections.Generic.IReadOnlyCollection<string> removed)
    {
        s.PasswordProtected = null;
        // An anonymous site would connect without asking; switching it to Ask makes the next
        // connect prompt for credentials.
        if (s.Login == LoginMethod.Anonymous) s.Login = LoginMethod.Ask;
        var notice = string.Format(L10n.T("Bu sitenin şu ayarları içe aktarmada güvenlik için kaldırıldı: {0}. Parola da alınmadı. Site Yöneticisi'nde (Kimlik / Gelişmiş) yeniden yapılandırıp parolayı girin."),
                                   string.Join(", ", removed));
        // Append to any existing notes.
        s.Notes  = (string.IsNullOrWhiteSpace(s.Notes) ? "" : s.Notes.TrimEnd() + "\n") + notice;
        // The notice is kept twice: Notes holds it permanently, ReconfigureNotice is shown once
        // and cleared by TakeReconfigureNotice.
        s.ReconfigureNotice = notice;
        s.RemovedOnImport   = [.. removed];
    }

    /// <summary>Reads the one-shot reconfigure notice and clears it; null when
    /// there is none.</summary>
    public static string? TakeReconfigureNotice(Site s)
    {
        var n = s.ReconfigureNotice;
        s.ReconfigureNotice = null;
        // The field is cleared even when it held only whitespace, so a second call always returns
        // null.
        return string.IsNullOrWhiteSpace(n) ? null : n;
    }

    /// <summary>Strip every credential-bearing / credential-routing option
    /// (gateway, proxy, HOST command, OTP, jump server, ACCT, post-login
    /// commands, list flags, upload permissions, recycle folder, preset) and
    /// drop the stored credentials when any credential route was set.
    /// Returns true when any of the stripped options had a value.</summary>
    public static bool SanitizeUntrusted(Site s, out bool credentialsDropped, bool jumpRemoved = false)
    {
        // Must run before anything is cleared: it reads the options and JumpSiteId that are nulled
        // below.
        var lost = CredentialRouteSettings(s);
        // A jump link the caller already removed is named in the notice too.
        var jumpName = L10n.T("atlama sunucusu");
        // The Contains check stops the jump server being named twice when the link was still
        // present.
        if (jumpRemoved && !lost.Contains(jumpName)) lost.Add(jumpName);
        // The password is dropped only when some credential route was set; a site with only plain
        // options keeps its stored password.
        credentialsDropped = lost.Count > 0;
        if (credentialsDropped) DropCredentials(s, lost);

        // Cleared even when Options is null, before the early return.
        s.JumpSiteId = null;
        var o = s.Options;
        // Returns false here even if credentials were just dropped; callers read
        // credentialsDropped for that.
        if (o is null) return false;
        // Evaluated before the nulling below, after which every tested value is null. PinnedPreset
        // is not tested because it is never persisted.
        var stripped = o.ProxyOverride is not null || o.GatewayLogin is not null
                       || !string.IsNullOrEmpty(o.Filter?.RemoteListFlags)
                       || o.PostLoginCommands is not null || o.HostCommand is not null
                       || o.ShellUploadMenu is not null || o.OtpMode is not null
                       || o.AcctProtected is not null || o.DefaultFilePerm is not null
                       || o.DefaultDirPerm is not null || o.RecycleDir is not null
                       || o.RecycleRetentionDays is not null
                       || o.WebDavCrossHostRedirect is not null
                       || o.TransferPreset is not null;
        o.ProxyOverride = null;
        o.GatewayLogin  = null;
        o.WebDavCrossHostRedirect = null;
        // The rest of the filter (masks, size and date bounds) is kept; only the flags sent to the
        // server go.
        if (o.Filter is { } f) f.RemoteListFlags = null;
        o.PostLoginCommands = null;     // server command-exec lever
        o.HostCommand       = null;
        o.OtpMode           = null;
        o.ShellUploadMenu   = null;
        o.AcctProtected     = null;
        o.DefaultFilePerm   = null;
        o.DefaultDirPerm    = null;
        o.RecycleDir        = null;
        o.RecycleRetentionDays = null;
        o.TransferPreset = null;
        // Without this, Effective would still resolve the pinned preset after TransferPreset is
        // cleared.
        o.PinnedPreset   = null;
        return stripped;
    }

    /// <summary>Blanks every stored secret in the site's options (ACCT,
    /// gateway and proxy passwords).</summary>
    public static void StripSecrets(Site s)
    {
        var o = s.Options;
        // The site password is not touched here.
        if (o is null) return;
        o.AcctProtected = null;
        if (o.GatewayLogin is { } g) g.PasswordProtected = null;
        if (o.ProxyOverride is { } p) p.PasswordProtected = null;
    }

    /// <summary>Every DPAPI-protected secret this site owns, as get/set pairs so a
    /// caller can read or blank it in place on the live instance.
    /// Site.PasswordProtected is not included.</summary>
    public static IEnumerable<SecretSlot> SecretSlots(Site s)
    {
        var o = s.Options;
        // No options gives an empty sequence.
        if (o is null) yield break;
        // The lambdas capture the live objects, so Set writes straight into the site. The ACCT
        // slot is yielded even when empty; gateway and proxy slots only when their objects exist.
        yield return new SecretSlot(() => o.AcctProtected,         v => o.AcctProtected = v);
        if (o.GatewayLogin is { } g)
            yield return new SecretSlot(() => g.PasswordProtected, v => g.PasswordProtected = v);
        if (o.ProxyOverride is { } p)
            yield return new SecretSlot(() => p.PasswordProtected, v => p.PasswordProtected = v);
    }
}

/// <summary>Get/set pair over one stored secret.</summary>
public sealed record SecretSlot(Func<string?> Get, Action<string?> Set);

/// <summary>
/// Deserializes a class tolerantly: every known public read/write property
/// present in the JSON (exact name first, then case-insensitive) is assigned,
/// unknown keys are ignored, and a property that fails to read keeps its
/// default rather than dropping the node. Serializes the same property set,
/// skipping null values when the options ask for it.
/// </summary>
public sealed class TolerantObjectConverter<T> : JsonConverter<T> where T : class, new()
{
    // Cached once per T: every public read/write, non-indexed, non-ignored property.
    private static readonly PropertyInfo[] Props =
        [.. typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.GetCustomAttribute<JsonIgnoreAttribute>() is null)];

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader ends past it even when the result is
        // discarded.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // A null, array or scalar where an object belongs becomes null (inherit) rather than
        // failing the parent.
        if (root.ValueKind != JsonValueKind.Object) return default!;
        var t = new T();
        foreach (var p in Props)
        {
            // An absent key keeps the constructor default, e.g. SiteFilter.Enabled stays true.
            if (!TryFind(root, p.Name, out var el)) continue;   // absent → keep ctor default
            // Options are passed on so nested types use their own converters. A bad value, e.g.
            // "RetryAttempts": "abc", leaves that one property at its default.
            try { p.SetValue(t, el.Deserialize(p.PropertyType, options)); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException
                                       or NotSupportedException or FormatException
                                       or OverflowException or ArgumentException) { /* one bad prop won't drop the node */ }
        }
        return t;
    }

    private static bool TryFind(JsonElement el, string name, out JsonElement value)
    {
        // The exact match wins; otherwise the first case-insensitive match in document order is
        // used.
        if (el.TryGetProperty(name, out value)) return true;      // exact case
        foreach (var jp in el.EnumerateObject())                  // tolerant: case-insensitive
            if (string.Equals(jp.Name, name, StringComparison.OrdinalIgnoreCase)) { value = jp.Value; return true; }
        return false;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var p in Props)
        {
            var pv = p.GetValue(value);
            // Only nulls are omitted: under WhenWritingDefault, false and 0 are still written,
            // since the check is on null alone.
            var omitNull = pv is null && options.DefaultIgnoreCondition is
                JsonIgnoreCondition.WhenWritingNull or JsonIgnoreCondition.WhenWritingDefault;
            if (omitNull) continue;
            // The name is written as declared, ignoring any naming policy; Read matches
            // case-insensitively, so either casing loads back.
            writer.WritePropertyName(p.Name);
            JsonSerializer.Serialize(writer, pv, p.PropertyType, options);
        }
        writer.WriteEndObject();
    }
}
