/*
 * Rgb stores three bytes and builds new colors by interpolating, scaling and parsing. Every float
 * result is rounded back to a byte through ToByte. Lerp and Scale first pass their factor through
 * Clamp01, so a factor outside [0,1] or NaN acts as 0 or 1. TryParse accepts a comma-separated
 * decimal triple, or six hex digits with an optional leading '#'.
 */
using System.Globalization;

namespace DualSenseHaptics.Core;

/// <summary>
/// A plain 24-bit RGB color with lerp/scale/parse helpers. Used for the DualSense lightbar.
/// </summary>
public readonly struct Rgb : IEquatable<Rgb>
{
    public readonly byte R;
    public readonly byte G;
    public readonly byte B;

    public Rgb(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    public static Rgb Black => new(0, 0, 0);

    /// <summary>Linear interpolation between two colors, t in [0,1].</summary>
    public static Rgb Lerp(Rgb a, Rgb b, float t)
    {
        // Clamping t keeps the result between a and b; for example t = 1.5 returns b exactly.
        t = Clamp01(t);
        return new Rgb(LerpByte(a.R, b.R, t), LerpByte(a.G, b.G, t), LerpByte(a.B, b.B, t));
    }

    /// <summary>Multiplies each channel by <paramref name="k"/> (clamped to [0,1]).</summary>
    public Rgb Scale(float k)
    {
        k = Clamp01(k);
        // Example: a channel of 255 scaled by 0.5 gives 127.5, which rounds to 128.
        return new Rgb(ToByte(R * k), ToByte(G * k), ToByte(B * k));
    }

    /// <summary>
    /// Parses "#RRGGBB" or "R,G,B" (decimal 0–255). Returns false on malformed input, leaving
    /// <paramref name="value"/> as <see cref="Black"/>.
    /// </summary>
    public static bool TryParse(string text, out Rgb value)
    {
        value = Black;
        if (text is null)
        {
            return false;
        }

        var s = text.Trim();
        if (s.Length == 0)
        {
            return false;
        }

        // Any comma selects the decimal form, so "#FF,00,00" is read as decimals and fails on
        // "#FF".
        if (s.IndexOf(',') >= 0)
        {
            var parts = s.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }

            var channels = new byte[3];
            for (var i = 0; i < 3; i++)
            {
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 255)
                {
                    return false;
                }

                channels[i] = (byte)n;
            }

            value = new Rgb(channels[0], channels[1], channels[2]);
            return true;
        }

        if (s[0] == '#')
        {
            s = s.Substring(1);
        }

        // Exactly six hex digits are required, so a three-digit shorthand like "#F80" is rejected.
        if (s.Length != 6)
        {
            return false;
        }

        if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
        {
            return false;
        }

        // Example: "FF8000" packs to 0xFF8000, which splits into R=255, G=128, B=0.
        value = new Rgb((byte)((packed >> 16) & 0xFF), (byte)((packed >> 8) & 0xFF), (byte)(packed & 0xFF));
        return true;
    }

    /// <summary>"#RRGGBB".</summary>
    public string ToHex() => "#" +
        R.ToString("X2", CultureInfo.InvariantCulture) +
        G.ToString("X2", CultureInfo.InvariantCulture) +
        B.ToString("X2", CultureInfo.InvariantCulture);

    public bool Equals(Rgb other) => R == other.R && G == other.G && B == other.B;

    public override bool Equals(object? obj) => obj is Rgb other && Equals(other);

    /// <summary>
    /// The packed 24-bit value is unique for each color, so two different colors never share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => (R << 16) | (G << 8) | B;

    public static bool operator ==(Rgb a, Rgb b) => a.Equals(b);

    public static bool operator !=(Rgb a, Rgb b) => !a.Equals(b);

    public override string ToString() => ToHex();

    /// <summary>
    /// NaN fails both comparisons, so only the last check turns it into 0.
    /// </summary>
    internal static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : (float.IsNaN(v) ? 0f : v));

    private static byte LerpByte(byte a, byte b, float t) => ToByte(a + ((b - a) * t));

    private static byte ToByte(float v)
    {
        // Midpoints round away from zero, and the clamp keeps any result in 0–255.
        var n = (int)Math.Round(v, MidpointRounding.AwayFromZero);
        return (byte)(n < 0 ? 0 : (n > 255 ? 255 : n));
    }
}
