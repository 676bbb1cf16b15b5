// Stand-in for the CAD host's colour type (Autodesk.AutoCAD.Colors): ACI index or true colour.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    public sealed class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        Color() { }

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var c = new Color { ColorMethod = method, ColorIndex = index };
            if (method == ColorMethod.ByLayer) c.ColorIndex = 256;
            else if (method == ColorMethod.ByBlock) c.ColorIndex = 0;
            return c;
        }

        public static Color FromRgb(byte r, byte g, byte b) => new Color { ColorMethod = ColorMethod.ByColor, Red = r, Green = g, Blue = b, ColorIndex = -1 };

        public override string ToString() => ColorMethod == ColorMethod.ByColor ? Red + "," + Green + "," + Blue : ColorIndex.ToString();

        internal static Color Parse(string s)
        {
            var p = s.Split(',');
            if (p.Length == 3) return FromRgb(byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2]));
            short i = short.Parse(s);
            return FromColorIndex(i == 256 ? ColorMethod.ByLayer : i == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, i);
        }

        public override bool Equals(object obj) => obj is Color c && c.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
