// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors namespace (not the real AutoCAD API).
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    // AutoCAD's numeric values.
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        LayerOff = 198,
        LayerFrozen = 199,
        None = 200,
    }

    public sealed partial class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, EntityColor.LookUpAci(red, green, blue), red, green, blue);

        public string ColorNameForDisplay =>
            IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock"
            : ColorMethod == ColorMethod.ByColor ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Red, Green, Blue)
            : ColorIndex >= 1 && ColorIndex <= 7 ? Names[ColorIndex - 1] : ColorIndex.ToString(CultureInfo.InvariantCulture);

        private static readonly string[] Names = { "red", "yellow", "green", "cyan", "blue", "magenta", "white" };
    }

    public partial struct EntityColor
    {
        // The first nine index colours; other colours map to the nearest of these.
        private static readonly byte[,] Standard =
        {
            { 255, 0, 0 }, { 255, 255, 0 }, { 0, 255, 0 }, { 0, 255, 255 }, { 0, 0, 255 },
            { 255, 0, 255 }, { 255, 255, 255 }, { 128, 128, 128 }, { 192, 192, 192 }
        };

        /// <summary>
        /// Only the nine colours above are candidates here, whereas AutoCAD's LookUpAci picks from
        /// its whole index palette; for example, (250,10,10) is nearest to red, at a squared
        /// distance of 225, and gives 1.
        /// </summary>
        public static short LookUpAci(byte red, byte green, byte blue)
        {
            int best = 0;
            double nearest = double.MaxValue;
            for (int i = 0; i < Standard.GetLength(0); i++)
            {
                double d = Math.Pow(red - Standard[i, 0], 2) + Math.Pow(green - Standard[i, 1], 2) + Math.Pow(blue - Standard[i, 2], 2);
                if (d < nearest) { nearest = d; best = i; }
            }
            return (short)(best + 1);
        }
    }
}
