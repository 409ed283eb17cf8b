/*
 * One RGBA colour with byte channels. Hex reads "RRGGBB" with or without a leading '#', and
 * ParaHex writes "#RRGGBB"; alpha is left out of both.
 */
using System.Globalization;

namespace KitConverter.Services;

public record struct Cor(byte R, byte G, byte B, byte A)
{
    /// <summary>Opaque colour from six hex digits; a leading '#' is allowed.</summary>
    public static Cor Hex(string hex)
    {
        hex = hex.TrimStart('#');
        byte Canal(int i) => byte.Parse(hex.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Cor(Canal(0), Canal(2), Canal(4), 255);
    }

    public readonly string ParaHex() => $"#{R:X2}{G:X2}{B:X2}";
}
