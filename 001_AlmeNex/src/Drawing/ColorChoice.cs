namespace AlmeNex.Drawing
{
    /// <summary>How a colour is given: a colour number, by layer, by block, or red, green and blue.</summary>
    public enum ColorKind
    {
        Index,
        ByLayer,
        ByBlock,
        Rgb
    }

    /// <summary>A colour as a step names it: by layer, by block, a colour number or red, green and blue.</summary>
    public readonly struct ColorChoice
    {
        /// <summary>
        /// Index applies only to Index colours and the three bytes only to Rgb ones; the others
        /// leave them zero.
        /// </summary>
        public ColorChoice(ColorKind kind, int index = 0, byte red = 0, byte green = 0, byte blue = 0)
        {
            Kind = kind;
            Index = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorKind Kind { get; }

        public int Index { get; }

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }
    }
}
