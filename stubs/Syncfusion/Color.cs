// Stand-in for Syncfusion.Drawing.Color (Syncfusion is not served here): an RGB colour.
namespace Syncfusion.Drawing
{
    public readonly struct Color
    {
        private Color(int red, int green, int blue)
        {
            R = (byte)red;
            G = (byte)green;
            B = (byte)blue;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static Color White => FromArgb(255, 255, 255);

        public static Color FromArgb(int red, int green, int blue) => new Color(red, green, blue);

        internal string ToHex() => $"{R:X2}{G:X2}{B:X2}";
    }
}
