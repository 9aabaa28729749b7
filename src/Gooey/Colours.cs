/*
 * Holds a fixed colour palette as static Color fields, each built once at type initialisation from
 * a 24-bit integer by the ToColour extension.
 */
#region

using System.Windows.Media;

#endregion

namespace Daybreak.Gooey
{
    /// <summary>
    ///     Colour palette definition -- format 0xRRGGBB
    /// </summary>
    public static class Colours
    {
        /// <summary>
        /// Splits the integer into bytes by masking and shifting. For example, 0x1574D4 gives red
        /// 0x15 (21), green 0x74 (116) and blue 0xD4 (212). Bits above the low 24 are ignored, and
        /// FromRgb makes the colour fully opaque.
        /// </summary>
        private static Color ToColour(this int hex)
        {
            return Color.FromRgb(
                (byte) ((hex & 0xff0000) >> 16),
                (byte) ((hex & 0x00ff00) >> 8),
                (byte) (hex & 0x0000ff)
            );
        }

        public static Color Blue1 = 0x1574D4.ToColour();
        public static Color Blue2 = 0x148AFF.ToColour();

        public static Color Green1 = 0x78CC0B.ToColour();

        public static Color Red1 = 0xD74E4E.ToColour();

        public static Color Orange1 = 0xD87501.ToColour();

        public static Color Yellow1 = 0xEFCA00.ToColour();

        /// <summary>
        /// The Black series darkens step by step, from white at Black0 to the darkest value at
        /// Black10.
        /// </summary>
        public static Color Black0 = 0xFFFFFF.ToColour();
        public static Color Black1 = 0xF0F0F0.ToColour();
        public static Color Black2 = 0xD2D2D2.ToColour();
        public static Color Black3 = 0xBABABA.ToColour();
        public static Color Black4 = 0xA4A5A6.ToColour();
        public static Color Black5 = 0x8D8E8F.ToColour();
        public static Color Black6 = 0x777879.ToColour();
        public static Color Black7 = 0x606162.ToColour();
        public static Color Black8 = 0x494B4D.ToColour();
        public static Color Black9 = 0x323436.ToColour();
        public static Color Black10 = 0x1C1E20.ToColour();
    }
}
