// Stands in for the WPF value types that the linked src/ files use, which only exist on Windows:
// just the members that those files and the tests call.
using System.Globalization;

namespace System.Windows
{
    public readonly record struct Int32Rect(int X, int Y, int Width, int Height);

    public readonly record struct Point(double X, double Y);
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

        /// <summary>"#AARRGGBB", as WPF writes it.</summary>
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public static class Colors
    {
        public static Color White => new(255, 255, 255, 255);
        public static Color Black => new(255, 0, 0, 0);
    }

    public static class ColorConverter
    {
        /// <summary>Reads "#AARRGGBB".</summary>
        public static object ConvertFromString(string value)
        {
            uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
