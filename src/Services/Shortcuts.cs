/*
 * Defines a fixed catalog of keyboard commands, each with a gesture under two schemes, and turns
 * it into the effective id-to-gesture table by layering user overrides on the chosen scheme. Table
 * is the central step: Effective, CurrentTable, PaneActionFor and PaneFunctionKeys all read its
 * result. Validate and FindConflict check a candidate gesture before it is stored, and
 * OverridesFrom turns an edited table back into the overrides map that Table consumes.
 * RewriteHelpText puts the effective gestures into localized help text. Canonical gesture strings
 * from Gesture are the common form, so matching is plain string equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ObnoTra.Services
{
    public static class Shortcuts
    {
        /// <summary>
        /// Order is significant: Table assigns gestures in this sequence, and a later entry whose
        /// gesture is already taken loses it. An empty gesture string means the command has no
        /// binding in that scheme; for example, Exit has none under Default.
        /// </summary>
        public static readonly IReadOnlyList<ShortcutDef> All = new ShortcutDef[]
        {
            // ── Bağlantı (main window) ──
            new("SiteManager",       "Site Yöneticisi",                       "Bağlantı",  ShortcutScope.Window, "F4",           "F9",           "Siteler",            "Site _Yöneticisi..."),
            new("QuickConnect",      "Hızlı bağlan (odak)",                   "Bağlantı",  ShortcutScope.Window, "Ctrl+Q",       "Ctrl+Q",       "Hızlı bağlan",       "_Hızlı bağlan"),
            new("Disconnect",        "Bağlantıyı kes",                        "Bağlantı",  ShortcutScope.Window, "Ctrl+D",       "Ctrl+D",       "Bağlantıyı kes",     "_Bağlantıyı kes"),
            new("NextTab",           "Sonraki oturum sekmesi",                "Bağlantı",  ShortcutScope.Window, "Ctrl+Tab",     "Ctrl+Tab",     "Sonraki sekme",      "Sonraki oturum sekmesi"),
            new("PrevTab",           "Önceki oturum sekmesi",                 "Bağlantı",  ShortcutScope.Window, "Ctrl+Shift+Tab","Ctrl+Shift+Tab","Önceki sekme",    "Önceki oturum sekmesi"),
            new("CloseTab",          "Etkin sekmeyi kapat",                   "Bağlantı",  ShortcutScope.Window, "Ctrl+W",       "Ctrl+W",       "Sekmeyi kapat",      "Etkin sekmeyi kapat"),
            new("Exit",              "Çıkış",                                 "Bağlantı",  ShortcutScope.Window, "",             "F10",          "Çıkış",              "Çı_kış"),

            // ── Gezinme ──
            new("Refresh",           "Yenile",                                "Gezinme",   ShortcutScope.Both,   "F5",           "F2",           "Yenile",             "_Yenile"),
            new("NavBack",           "Geri (gezinme geçmişi)",                "Gezinme",   ShortcutScope.Window, "Alt+Left",     "Alt+Left",     "Geri",               "Geri (gezinme geçmişi)"),
            new("NavForward",        "İleri (gezinme geçmişi)",               "Gezinme",   ShortcutScope.Window, "Alt+Right",    "Alt+Right",    "İleri",              "İleri (gezinme geçmişi)"),
            new("Properties",        "Özellikler",                            "Gezinme",   ShortcutScope.Window, "Alt+Enter",    "Alt+Enter",    "Özellikler",         "Özellikler"),
            new("Mask",              "Maskeyle seç",                          "Gezinme",   ShortcutScope.Window, "Ctrl+M",       "Ctrl+M",       "Maskeyle seç",       "_Maskeyle seç..."),
            new("Compare",           "Panelleri karşılaştır",                 "Gezinme",   ShortcutScope.Window, "Ctrl+K",       "Ctrl+K",       "Karşılaştır",        "_Panelleri karşılaştır (fark vurgusu)"),
            new("View",              "Görüntüle / önizle",                    "Gezinme",   ShortcutScope.Pane,   "",             "F3",           "Görüntüle",          "Görüntüle / önizle"),
            new("Edit",              "Düzenle",                               "Gezinme",   ShortcutScope.Pane,   "",             "F4",           "Düzenle",            "Düzenle"),

            // ── Dosya ──
            new("CompressUpload",    "Sıkıştırıp yükle (SFTP)…",              "Dosya",     ShortcutScope.Pane,   "",             "",             "Sıkıştır",           "Sıkıştırıp yükle (SFTP)…"),
            new("Transfer",          "Karşı tarafa aktar (yükle/indir)",      "Dosya",     ShortcutScope.Pane,   "F6",           "F5",           "Aktar",              "Karşı tarafa _aktar"),
            new("Rename",            "Yeniden adlandır",                      "Dosya",     ShortcutScope.Pane,   "F2",           "F6",           "Adlandır",           "Yeniden a_dlandır"),
            new("Delete",            "Sil",                                   "Dosya",     ShortcutScope.Pane,   "Del",          "F8",           "Sil",                "_Sil"),
            new("NewFolder",         "Yeni klasör",                           "Dosya",     ShortcutScope.Pane,   "",             "F7",           "Klasör",             "Yeni klasör"),
            new("Find",              "Dosya/klasör bul (içerikte de arar)",   "Dosya",     ShortcutScope.Window, "Ctrl+F",       "Ctrl+F",       "Bul",                "Dosya/klasör _bul..."),
            new("Sync",              "Klasörleri eşitle",                     "Dosya",     ShortcutScope.Window, "Ctrl+Shift+S", "Ctrl+Shift+S", "Eşitle",             "Klasörleri _eşitle..."),

            // ── Araçlar ──
            new("Scripts",           "Betikler (otomasyon)",                  "Araçlar",   ShortcutScope.Window, "Ctrl+Shift+B", "Ctrl+Shift+B", "Betikler",           "Be_tikler (otomasyon)..."),

            // ── Görünüm ──
            new("ToggleSites",       "Site listesi (sol panel) aç/kapa",      "Görünüm",   ShortcutScope.Window, "Ctrl+B",       "Ctrl+B",       "Site listesi",       "_Site listesi (sol panel)"),
            new("ToggleLog",         "Alt panel (günlük/kuyruk) aç/kapa",     "Görünüm",   ShortcutScope.Window, "Ctrl+L",       "Ctrl+L",       "Alt panel",          "_Alt paneli göster"),
            new("Shortcuts",         "Klavye kısayolları",                    "Görünüm",   ShortcutScope.Window, "F1",           "F1",           "Kısayollar",         "_Klavye kısayolları")
        };

        /// <summary>
        /// NormalizeScheme maps null and any name other than Norton (case-insensitive) to Default,
        /// so these two are the only schemes.
        /// </summary>
        public const string SchemeDefault = "Default";
        public const string SchemeNorton = "Norton";

        /// <summary>
        /// Each value must equal an Id in All exactly, because Get and the table lookups compare
        /// ids ordinally; ShortcutsHelp maps to the "Shortcuts" entry.
        /// </summary>
        public const string SiteManager = "SiteManager";
        public const string QuickConnect = "QuickConnect";
        public const string Disconnect = "Disconnect";
        public const string NextTab = "NextTab";
        public const string PrevTab = "PrevTab";
        public const string CloseTab = "CloseTab";
        public const string Exit = "Exit";
        public const string Refresh = "Refresh";
        public const string NavBack = "NavBack";
        public const string NavForward = "NavForward";
        public const string Properties = "Properties";
        public const string Mask = "Mask";
        public const string Compare = "Compare";
        public const string View = "View";
        public const string Edit = "Edit";
        public const string CompressUpload = "CompressUpload";
        public const string Transfer = "Transfer";
        public const string Rename = "Rename";
        public const string Delete = "Delete";
        public const string NewFolder = "NewFolder";
        public const string Find = "Find";
        public const string Sync = "Sync";
        public const string Scripts = "Scripts";
        public const string ToggleSites = "ToggleSites";
        public const string ToggleLog = "ToggleLog";
        public const string ShortcutsHelp = "Shortcuts";

        /// <summary>
        /// Validate checks these against the canonical form produced by Gesture.ToString with
        /// ordinal comparison, so each entry must be spelled exactly as that form prints it.
        /// </summary>
        private static readonly HashSet<string> Reserved =
            new(StringComparer.Ordinal)
            {
                "Ctrl+C", "Ctrl+V", "Ctrl+X", "Ctrl+A", "Ctrl+Z", "Ctrl+Y",
                "Ctrl+Insert", "Shift+Insert", "Shift+Del", "Alt+F4", "Alt+Space",
                "Enter", "Tab", "Shift+Tab", "Esc", "Backspace", "Space",
                "Ctrl+Esc", "Shift+F10"
            };

        /// <summary>
        /// Linear search by exact id; returns null for an unknown id.
        /// </summary>
        public static ShortcutDef? Get(string id) =>
            All.FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Only Pane scope counts here, so Both-scoped commands such as Refresh are ignored by
        /// PaneActionFor and PaneFunctionKeys.
        /// </summary>
        public static bool IsPane(ShortcutDef d) =>
            d.Scope is ShortcutScope.Pane;

        /// <summary>
        /// Both is treated as window-level, so Refresh passes this check as well.
        /// </summary>
        public static bool IsWindow(ShortcutDef d) =>
            d.Scope is ShortcutScope.Window or ShortcutScope.Both;

        public static string NormalizeScheme(string? s) =>
            string.Equals(s, SchemeNorton, StringComparison.OrdinalIgnoreCase)
                ? SchemeNorton : SchemeDefault;

        /// <summary>
        /// Picks the column for the normalized scheme and canonicalizes it; a null result from
        /// Canon becomes "", meaning unbound.
        /// </summary>
        public static string SchemeGesture(ShortcutDef d, string scheme) =>
            Gesture.Canon(NormalizeScheme(scheme) == SchemeNorton ? d.Norton : d.Default) ?? "";

        public static string Effective(ShortcutDef d, string? scheme,
            IReadOnlyDictionary<string, string>? overrides)
        {
            // Builds the whole table so that duplicate suppression is applied; every def in All
            // has a key, but a def whose Id is not in All would throw KeyNotFoundException.
            return Table(scheme, overrides)[d.Id];
        }

        public static string Effective(string id)
        {
            // Reads scheme and overrides from App.Settings; an unknown id yields "".
            var d = Get(id);
            return d == null
                ? ""
                : Effective(d, App.Settings?.ShortcutScheme, App.Settings?.ShortcutOverrides);
        }

        /// <summary>
        /// Example under Default: an override of Rename to "Ctrl+W" collides with CloseTab, which
        /// comes earlier in All and claimed Ctrl+W first, so Rename ends up unbound. A whitespace
        /// override unassigns the command. An override that does not parse or fails Validate is
        /// ignored, and the scheme gesture is kept.
        /// </summary>
        public static Dictionary<string, string> Table(string? scheme,
            IReadOnlyDictionary<string, string>? overrides)
        {
            var table = new Dictionary<string, string>();
            // Holds the canonical gestures already handed out in this pass.
            var taken = new HashSet<string>();
            foreach (var d in All)
            {
                string g = SchemeGesture(d, scheme);
                if (overrides != null && overrides.TryGetValue(d.Id, out var o))
                {
                    if (string.IsNullOrWhiteSpace(o))
                        g = "";
                    else
                    {
                        var c = Gesture.Canon(o);
                        // For example, "Alt+S" fails Validate as a menu access key, so the scheme
                        // gesture stays.
                        if (c != null && Validate(d, c, out _)) g = c;
                    }
                }
                // A scheme gesture can also lose here to an earlier entry's override.
                if (g != "" && !taken.Add(g))
                    g = ""; // duplicate: first wins
                table[d.Id] = g;
            }
            return table;
        }

        public static Dictionary<string, string> CurrentTable() =>
            Table(App.Settings?.ShortcutScheme, App.Settings?.ShortcutOverrides);

        /// <summary>
        /// An empty or whitespace text is accepted as unassign with an empty reason. The checks
        /// then run in order: parse, reserved list, Alt with a letter or digit, Ctrl+Alt with a
        /// typing key, and finally the bare or Shift-only rule.
        /// </summary>
        public static bool Validate(ShortcutDef d, string text, out string reason)
        {
            reason = "";
            if (string.IsNullOrWhiteSpace(text))
                return true; // empty is valid (unassign)
            if (!Gesture.TryParse(text, out var g))
            {
                reason = "Geçersiz tuş birleşimi.";
                return false;
            }
            // Reserved is compared against the canonical form, so any spelling that TryParse
            // accepts is matched the same way.
            string c = g.ToString();
            if (Reserved.Contains(c))
            {
                reason = "Bu birleşim Windows'a / metin düzenlemeye ayrılmış bir sistem kısayoludur.";
                return false;
            }
            bool ctrl = g.Modifiers.HasFlag(ModifierKeys.Control);
            bool alt = g.Modifiers.HasFlag(ModifierKeys.Alt);
            bool shift = g.Modifiers.HasFlag(ModifierKeys.Shift);
            // Covers digits too, both the top row and the numpad, and relies on the ordering of
            // the WPF Key enum.
            bool letter = g.Key is >= Key.A and <= Key.Z or >= Key.NumPad0 and <= Key.NumPad9
                              or >= Key.D0 and <= Key.D9;
            bool fkey = g.Key is >= Key.F1 and <= Key.F24;
            bool typing = g.Key is >= Key.D0 and <= Key.Z or >= Key.NumPad0 and <= Key.NumPad9
                              or >= Key.OemSemicolon and <= Key.OemBackslash
                              or Key.Back or Key.Tab or Key.Enter or Key.Escape
                              or Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home
                              or Key.Left or Key.Up or Key.Right or Key.Down;
            // Alt+harf/rakam = menü erişim tuşu; Ctrl+Alt = AltGr zinciri.
            if (alt && letter)
            {
                reason = "Alt + harf/rakam menü erişim tuşlarına ayrılmıştır (erişilebilirlik).";
                return false;
            }
            // Ctrl+Alt is refused only with typing keys; function keys are not in that set, so
            // "Ctrl+Alt+F5" passes.
            if (alt && ctrl && typing)
            {
                reason = "Ctrl+Alt birleşimi bazı klavyelerde (AltGr) karakter yazar.";
                return false;
            }
            // Değiştiricisiz ya da yalnız Shift'li tuş yazmayı bozar; işlev tuşu ve panelde Del/Ins dışında izin verme.
            if (g.Modifiers == ModifierKeys.None || g.Modifiers == ModifierKeys.Shift)
            {
                // A bare key or Shift-only gesture passes only if it is a function key, or if it
                // is Del/Ins without Shift on a Pane-scope command. "Del" is therefore valid for
                // Delete but not for Find, and "Shift+Del" has already been refused as reserved.
                if (!(fkey ||
                      d.Scope == ShortcutScope.Pane && !shift && (g.Key == Key.Delete || g.Key == Key.Insert)))
                {
                    reason = "Değiştiricisiz tuş yazmayı bozar; işlev tuşu (F1–F24) ya da Ctrl/Alt'lı birleşim kullanın.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first other def in All order whose table gesture equals the canonical text,
        /// or null if the text does not canonicalize. It does not validate the gesture.
        /// </summary>
        public static ShortcutDef? FindConflict(string id, string text,
            IReadOnlyDictionary<string, string> table)
        {
            var c = Gesture.Canon(text);
            if (c == null) return null;
            foreach (var d in All)
            {
                if (d.Id == id) continue;
                if (table.TryGetValue(d.Id, out var other) && other == c)
                    return d;
            }
            return null;
        }

        /// <summary>Diff a full effective table against a base scheme into the overrides map.</summary>
        public static Dictionary<string, string> OverridesFrom(string? scheme,
            IReadOnlyDictionary<string, string> table)
        {
            // Writes only the entries that differ from the scheme, so the result round-trips
            // through Table. Example under Default: Rename = "Ctrl+R" is stored; Exit = "" equals
            // the scheme and is omitted; Refresh = "" differs from "F5" and is stored as "", which
            // Table reads as unassign. Ids missing from the table are skipped.
            var o = new Dictionary<string, string>();
            foreach (var d in All)
            {
                if (!table.TryGetValue(d.Id, out var g)) continue;
                var baseG = Gesture.Canon(g) ?? "";
                if (baseG != SchemeGesture(d, scheme))
                    o[d.Id] = Gesture.Canon(g) ?? "";
            }
            return o;
        }

        /// <summary>
        /// Converts the key event to its canonical string and returns the first Pane-scope id bound
        /// to it; with a table built by Table, non-empty gestures are unique, so at most one can
        /// match.
        /// </summary>
        public static string? PaneActionFor(Key key, ModifierKeys mods,
            IReadOnlyDictionary<string, string>? table = null)
        {
            // Without a table, the settings-based table is rebuilt on every call.
            table ??= CurrentTable();
            string c = new Gesture(key, mods).ToString();
            foreach (var d in All)
            {
                if (!IsPane(d)) continue;
                if (table.TryGetValue(d.Id, out var g) && g == c) return d.Id;
            }
            return null;
        }

        /// <summary>
        /// Collects distinct, modifier-free F1–F24 keys bound to Pane commands, in ascending order.
        /// Under Norton this gives F3 to F8; under Default it gives F2 and F6, because Delete's Del
        /// is not a function key.
        /// </summary>
        public static IReadOnlyList<Key> PaneFunctionKeys(
            IReadOnlyDictionary<string, string>? table = null)
        {
            table ??= CurrentTable();
            var list = new List<Key>();
            foreach (var d in All.Where(IsPane))
            {
                if (!table.TryGetValue(d.Id, out var g)) continue;
                if (!Gesture.TryParse(g, out var ge) || ge.Modifiers != ModifierKeys.None) continue;
                var k = ge.Key;
                if (k is >= Key.F1 and <= Key.F24 && !list.Contains(k))
                    list.Add(k);
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Rewrites the leading TAB-separated chord tokens of the help text to
        /// the effective chords and appends a section for overridden entries.
        /// <paramref name="t"/> translates a def title for the extras list.
        /// </summary>
        public static string RewriteHelpText(string translated, string extraHeader,
            Func<string, string> t, IReadOnlyDictionary<string, string> table)
        {
            // Keyed by the Default gesture exactly as written in All, not canonicalized, so help
            // lines must begin with that text. Non-empty Default gestures must be unique, because
            // ToDictionary throws on a repeated key.
            var byChord = All.Where(d => d.Default != "")
                             .ToDictionary(d => d.Default, d => d);
            // Line endings are normalized, and the result is joined with "\n" only.
            var lines = translated.Replace("\r\n", "\n").Split('\n');
            var seen = new HashSet<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                int tab = lines[i].IndexOf('\t');
                // Skips lines with no tab and lines that start with a tab.
                if (tab <= 0) continue;
                string old = lines[i][..tab];
                if (!byChord.TryGetValue(old, out var d)) continue;
                seen.Add(d.Id);
                // Example: "F5\tYenile" with Refresh unbound becomes "—\tYenile".
                string? eff = table.TryGetValue(d.Id, out var e) ? e : d.Default;
                lines[i] = (eff == "" ? "—" : eff) + lines[i][tab..];
            }
            // Lists bound commands not already shown in the text whose gesture differs from
            // Default, or that have no Default gesture. Exit under Norton (F10) always lands here,
            // because an empty Default can never match a help line.
            var extras = All.Where(d => !seen.Contains(d.Id)
                                        && table.TryGetValue(d.Id, out var e2) && e2 != ""
                                        && (d.Default == "" || e2 != d.Default))
                            .ToList();
            string body = string.Join("\n", lines);
            if (extras.Count > 0)
                body = body + "\n\n" + extraHeader + "\n"
                    + string.Join("\n", extras.Select(d => table[d.Id] + "\t" + t(d.Title)));
            return body;
        }
    }
}
