/*
 * Turns a "key: value; key: value" style string into a FoxGraphNodeVisual. It starts from a
 * rectangle and a palette color chosen by a stable hash of the given key. Pairs are applied left
 * to right, so a later pair overrides an earlier one with the same key. An invalid color or shape
 * adds a warning and keeps the previous value. Unparsable pinned, x or y values and unknown keys
 * are ignored silently.
 */
namespace FoxNotes.Services.Graph;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>Parser de estilo visual con alias de colores y formas.</summary>
public static class FoxGraphStyleParser
{
    /// <summary>
    /// Accepts "#" followed by exactly 3 or 6 hex digits. "#abc" passes, while "#abcd" and "abc"
    /// fail.
    /// </summary>
    private static readonly Regex HexColorRegex = new(@"^#([A-Fa-f0-9]{3}|[A-Fa-f0-9]{6})$", RegexOptions.Compiled);

    /// <summary>
    /// Lookups ignore case, and accented and unaccented Spanish spellings map to the same hex
    /// value.
    /// </summary>
    private static readonly Dictionary<string, string> ColorAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        { "red", "#E63946" }, { "rojo", "#E63946" },
        { "blue", "#457B9D" }, { "azul", "#457B9D" },
        { "yellow", "#E9C46A" }, { "amarillo", "#E9C46A" },
        { "green", "#2A9D8F" }, { "verde", "#2A9D8F" },
        { "purple", "#9D4EDD" }, { "morado", "#9D4EDD" },
        { "púrpura", "#9D4EDD" }, { "purpura", "#9D4EDD" },
        { "orange", "#F4A261" }, { "naranja", "#F4A261" },
        { "gray", "#6C757D" }, { "gris", "#6C757D" },
        { "black", "#212529" }, { "negro", "#212529" },
        { "white", "#F8F9FA" }, { "blanco", "#F8F9FA" }
    };

    /// <summary>
    /// Every alias maps to one of six canonical English shape names.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        { "rectangle", "rectangle" }, { "rect", "rectangle" }, { "rectangulo", "rectangle" }, { "rectángulo", "rectangle" },
        { "square", "square" }, { "sq", "square" }, { "cuadrado", "square" },
        { "circle", "circle" }, { "circ", "circle" }, { "circulo", "circle" }, { "círculo", "circle" },
        { "star", "star" }, { "estrella", "star" },
        { "diamond", "diamond" }, { "diamante", "diamond" },
        { "hexagon", "hexagon" }, { "hex", "hexagon" }, { "hexagono", "hexagon" }, { "hexágono", "hexagon" }
    };

    public static FoxGraphNodeVisual Parse(string rawStyle, string stableKeyForDefault, List<string>? warnings)
    {
        var visual = new FoxGraphNodeVisual
        {
            Shape = "rectangle",
            Color = GetDefaultColor(stableKeyForDefault)
        };

        // The builder relies on this path to give every node its initial default visual.
        if (string.IsNullOrWhiteSpace(rawStyle)) return visual;

        var pairs = rawStyle.Split(';');
        foreach (var pair in pairs)
        {
            // Splitting at the first colon only lets values contain colons, so "label: Hora: 10"
            // sets the label to "Hora: 10". Pairs with no colon are skipped.
            var parts = pair.Split(':', 2);
            if (parts.Length != 2) continue;

            // Only the key is lowercased. The value keeps its case, which matters for label and
            // icon.
            var key = parts[0].Trim().ToLowerInvariant();
            var val = parts[1].Trim();

            switch (key)
            {
                case "color":
                    // Aliases are checked before hex, so "red" resolves through the table and is
                    // never tested as a hex code.
                    if (ColorAliases.TryGetValue(val, out var aliasHex)) visual.Color = aliasHex;
                    else if (HexColorRegex.IsMatch(val)) visual.Color = NormalizeHex(val);
                    else warnings?.Add($"Color inválido '{val}' ignorado en '{stableKeyForDefault}'.");
                    break;
                case "shape":
                    if (ShapeAliases.TryGetValue(val, out var aliasShape)) visual.Shape = aliasShape;
                    else warnings?.Add($"Shape inválido '{val}' ignorado en '{stableKeyForDefault}'.");
                    break;
                case "label":
                    visual.LabelOverride = val;
                    break;
                case "icon":
                    visual.Icon = val;
                    break;
                case "pinned":
                    if (bool.TryParse(val, out var pinned)) visual.IsPinned = pinned;
                    break;
                case "x":
                    // The invariant culture makes "1.5" parse the same on any machine locale.
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) visual.X = x;
                    break;
                case "y":
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) visual.Y = y;
                    break;
            }
        }

        return visual;
    }

    /// <summary>
    /// Expands the short form by doubling each digit, so "#a1f" becomes "#AA11FF". Six-digit input
    /// is only uppercased.
    /// </summary>
    private static string NormalizeHex(string hex)
    {
        if (hex.Length == 4 && hex.StartsWith("#"))
        {
            // Expandir #rgb a #rrggbb
            return ($"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}").ToUpperInvariant();
        }
        return hex.ToUpperInvariant();
    }

    /// <summary>
    /// The palette index is the hash modulo the palette length, so the same ItemId always gets the
    /// same default color.
    /// </summary>
    private static string GetDefaultColor(string key)
    {
        if (string.IsNullOrEmpty(key)) return FoxGraphDefaults.DefaultPalette[0];
        var hash = GetStableHashUint(key);
        int index = (int)(hash % (uint)FoxGraphDefaults.DefaultPalette.Length);
        return FoxGraphDefaults.DefaultPalette[index];
    }

    /// <summary>
    /// Runs two djb2-style accumulators (start 5381, multiply by 33, XOR the character). hash1
    /// takes even positions and hash2 takes odd ones, over at most the first 100 characters. Keys
    /// that share those characters get the same color. Unlike string.GetHashCode, which .NET
    /// randomizes per process, the result is stable between runs.
    /// </summary>
    private static uint GetStableHashUint(string str)
    {
        uint hash1 = 5381;
        uint hash2 = hash1;
        for (int i = 0; i < str.Length && i < 100; i++)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i + 1 < str.Length)
            {
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                i++;
            }
        }
        return hash1 + (hash2 * 1566083941);
    }
}
