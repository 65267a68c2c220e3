using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Room titles shown beside the top menus. Each menu position has its own
/// room name in each chrome that has rooms. A title is drawn on the plate
/// in the display font only for Latin-script languages, and only when that
/// font has every glyph and the title fits the plate.
/// </summary>
public static class MenuRooms
{
    /// <summary>The widest a room title may be on the plate.</summary>
    public const double MaxTitleWidth = 196;

    /// <summary>The eight top menus, in bar order.</summary>
    public static readonly string[] Menus =
        { "Dosya", "Düzen", "Görünüm", "Sunucu", "Filo", "Kuyruk", "Araçlar", "Yardım" };

    /// <summary>The room names of each chrome, one per top menu.</summary>
    public static readonly string[] Arsiv = { "Hisar Kapısı", "Kâtip Masası", "Harita Odası", "Gözcü Burcu", "Tımar Divanı", "Kervan Yolu", "Demirci Ocağı", "Kraliyet Kütüphanesi" };
    public static readonly string[] Terminal = { "Gece Kapısı", "Rün Masası", "Yıldız Gözlemevi", "Kuzey Burcu", "Lonca Salonu", "Gece Kervanı", "Simya Odası", "Bilge Kulesi" };

    /// <summary>The chrome's room names, or null where there are no rooms.</summary>
    public static string[]? Names(string? chrome) => chrome switch
    {
        "Arsiv" => Arsiv,
        "Terminal" => Terminal,
        _ => null,
    };

    /// <summary>The chrome's room for a menu, by its Turkish title.</summary>
    public static string? Room(string? chrome, string? menuSource)
    {
        var names = Names(chrome);
        var i = Array.IndexOf(Menus, menuSource);
        // Each chrome's array must keep the length and order of Menus, because the menu's index
        // picks the room. An unknown chrome or menu title gives null.
        return names is null || i < 0 ? null : names[i];
    }

    /// <summary>One menu's room decision.</summary>
    public readonly record struct Result(bool Visible, string Title, bool Display);

    /// <summary>
    /// Decides a menu's room from the setting, the chrome, the language and
    /// whether the title fits the display font.
    /// </summary>
    /// <returns>
    /// Hidden when the setting is off, the menu has no room, or a translated
    /// language has no translation for it. Otherwise <see cref="Result.Title"/>
    /// is the translated room name and <see cref="Result.Display"/> tells
    /// whether it is drawn in the display font: only for Latin-script
    /// languages and only where the font fits it.
    /// </returns>
    public static Result Resolve(string? chrome, string? menuSource,
        bool setting, bool isSourceLang, string lang, Func<string, bool> has,
        Func<string, string> translate, Func<string, bool> displayFits)
    {
        if (!setting)
        {
            return new Result(false, "", false);
        }

        var room = Room(chrome, menuSource);
        if (room is null)
        {
            return new Result(false, "", false);
        }

        // In the source language the room name is already the title. In any other language, a room
        // with no translation is hidden rather than shown untranslated.
        if (!isSourceLang && !has(room))
        {
            return new Result(false, "", false);
        }

        var title = translate(room);
        // The && short-circuits, so the font is measured only for Latin-script languages. Any
        // other language always gets Display false.
        var display = LatinLangs.Contains(lang) && displayFits(title);

        return new Result(true, title, display);
    }

    /// <summary>Applies <see cref="Resolve"/> to one top-menu header.</summary>
    public static void Refresh(MenuItem top)
    {
        var chrome = Application.Current?.TryFindResource("ThemeChrome") as string;
        // With no settings loaded, room titles are shown.
        var setting = App.Settings?.ShowRoomTitles ?? true;
        var r = Resolve(chrome, MenuLayout.GetRoomKey(top), setting,
            L10n.IsDefault, L10n.Language, L10n.Has, L10n.T,
            s => DisplayFits(s));

        Apply(top, r);
    }

    /// <summary>Writes a decision to a top-menu header.</summary>
    public static void Apply(MenuItem top, Result r)
    {
        MenuLayout.SetRoomTitle(top, r.Title);
        MenuLayout.SetRoomDisplay(top, r.Display);
        MenuLayout.SetRoomVisible(top, r.Visible);
    }

    /// <summary>
    /// Whether the display font has a glyph for every character of the title
    /// and the title, at the given size, fits the plate.
    /// </summary>
    public static bool DisplayFits(string title, double size = 16)
    {
        try
        {
            // With no application or no DisplayFont resource, the title is never drawn in the
            // display font.
            if (Application.Current?.TryFindResource("DisplayFont") is not FontFamily family)
            {
                return false;
            }

            var face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // A family that yields no glyph typeface cannot be checked, so it counts as not
            // fitting.
            if (!face.TryGetGlyphTypeface(out var glyphs))
            {
                return false;
            }

            foreach (var ch in title)
            {
                // Whitespace is not looked up in the glyph map. Any other character missing from
                // the font rules the display font out.
                if (!char.IsWhiteSpace(ch) && !glyphs.CharacterToGlyphMap.ContainsKey(ch))
                {
                    return false;
                }
            }

            var text = new FormattedText(title, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                face, size, Brushes.Black, 1);
            // With the default size of 16, a title fits when its width, trailing spaces included,
            // is at most 196.
            return text.WidthIncludingTrailingWhitespace <= MaxTitleWidth;
        }
        catch
        {
            // A failure while measuring counts as not fitting, so the header keeps its normal font
            // instead of throwing.
            return false;
        }
    }

    // Languages written in Latin script.
    private static readonly HashSet<string> LatinLangs = new(StringComparer.Ordinal)
    {
        "tr", "en", "es", "fr", "pt", "id", "de", "it", "vi", "tl", "sw",
        "pl", "az", "nl", "ro", "cs", "hu", "sv", "ms",
    };
}
