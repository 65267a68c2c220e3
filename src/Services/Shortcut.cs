/*
 * Turns shortcut text such as "ctrl+shift+del" into a WPF key and modifier pair, and turns that
 * pair back into text. TryParse splits the text on '+'. Every part except the last must be a
 * modifier, and the last part names the key. ToString writes the result in one fixed spelling, so
 * Canon gives the same string for every accepted form of a shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using static System.Windows.Input.Key;

namespace ObnoTra.Services;

public sealed record ShortcutDef(string Id, string Title, string Group,
                                 ShortcutScope Scope, string Default,
                                 string? Norton, string ShortLabel, string LongLabel);

public readonly record struct Gesture(Key Key, ModifierKeys Modifiers)
{
    /// <summary>
    /// Matched case-insensitively, and several spellings share one key, so "esc" and "Escape" both
    /// parse to Key.Escape.
    /// </summary>
    static readonly Dictionary<string, Key> Aliases = new(StringComparer.OrdinalIgnoreCase) {
        ["Del"] = Key.Delete, ["Delete"] = Key.Delete, ["Esc"] = Key.Escape, ["Escape"] = Key.Escape,
        ["Backspace"] = Key.Back, ["Back"] = Key.Back, ["Enter"] = Key.Enter, ["Return"] = Key.Enter,
        ["PageUp"] = Key.PageUp, ["PageDown"] = Key.PageDown, ["Ins"] = Key.Insert, ["Insert"] = Key.Insert,
        ["Space"] = Key.Space, ["Tab"] = Key.Tab, ["Left"] = Key.Left, ["Right"] = Key.Right,
        ["Up"] = Key.Up, ["Down"] = Key.Down, ["Home"] = Key.Home, ["End"] = Key.End };

    public bool IsEmpty => Key == None;
    public static bool TryParse(string? text, out Gesture g) {
        g = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var mods = ModifierKeys.None;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        // An empty part, as in "Ctrl++" or "Ctrl+", makes parsing fail, so '+' itself can never be
        // the key.
        if (parts.Any(p => p.Length == 0)) return false;
        for (int i = 0; i < parts.Length - 1; i++)
            switch (parts[i].ToLowerInvariant()) {
                case "ctrl" or "control": mods |= ModifierKeys.Control; break;
                case "alt": mods |= ModifierKeys.Alt; break;
                case "shift": mods |= ModifierKeys.Shift; break;
                default: return false;
            }
        var k = parts[^1];
        // A multi-digit key is rejected here because the Enum.TryParse fallback would otherwise
        // accept a number string as a raw Key value.
        if (k.Length > 1 && k.All(char.IsAsciiDigit)) return false;   // "+1" reads as a digit key
        Key key;
        if (Aliases.TryGetValue(k, out var a)) key = a;
        else if (k.Length == 1 && char.IsAsciiLetter(k[0])) key = Enum.Parse<Key>(k.ToUpperInvariant());
        else if (k.Length == 1 && char.IsAsciiDigit(k[0])) key = Enum.Parse<Key>("D" + k);
        else if (!Enum.TryParse(k, true, out key) || !Enum.IsDefined(key)) return false;
        // Bare modifier keys and IME/system placeholder keys are refused, so a parsed gesture
        // always has a real main key.
        if (key is None or LWin or RWin or LeftShift or RightShift or LeftCtrl or RightCtrl or LeftAlt or RightAlt or ImeProcessed or Key.System or DeadCharProcessed) return false;
        g = new(key, mods);
        return true;
    }

    // Display-name only: Key.D0..D9 print as "0".."9" (round-trip string).
    public static string KeyName(Key k) => k switch { >= D0 and <= D9 => ((char)('0' + (k - D0))).ToString(), Delete => "Del",
        Escape => "Esc", Back => "Backspace", Enter => "Enter", PageUp => "PageUp", PageDown => "PageDown", _ => k.ToString() };

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift. For example, "shift+ctrl+5" parses
    /// to Control|Shift with D5 and prints as "Ctrl+Shift+5".
    /// </summary>
    public override string ToString() =>
        (Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
        + (Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (IsEmpty ? "" : KeyName(Key));
    /// <summary>
    /// Returns null for any text that TryParse rejects.
    /// </summary>
    public static string? Canon(string? text) => TryParse(text, out var g) ? g.ToString() : null;
}
