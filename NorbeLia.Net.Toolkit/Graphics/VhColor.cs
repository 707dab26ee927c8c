/*
 * An RGBA colour with 8 bits a channel, parsed from #rgb, #rrggbb or #rrggbbaa.
 */
using System.Globalization;

namespace NorbeLia.Net.Toolkit.Graphics;

public readonly record struct VhColor(byte R, byte G, byte B, byte A = 255)
{
    public static bool TryParse(string? text, out VhColor color)
    {
        color = default;
        if (text is null || text.Length < 1 || text[0] != '#')
            return false;

        var hex = text[1..];
        // #rgb doubles each digit, so #abc is #aabbcc.
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(x => $"{x}{x}"));

        if (hex.Length is not (6 or 8) ||
            !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return false;

        if (hex.Length == 6)
            value = value << 8 | 0xFF;

        color = new VhColor((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }
}
