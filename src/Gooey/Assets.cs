/*
 * Supplies shared fonts and turns image file names into WPF pack URIs that point inside this
 * assembly, which the image controls then load through BitmapImage.
 */
#region

using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;

#endregion

namespace Daybreak.Gooey
{
    public class Assets
    {
        /// <summary>
        /// Each access builds a new FontFamily instance.
        /// </summary>
        public static FontFamily RegularFontFamily => new FontFamily("Segoe UI");

        public static FontFamily BoldFontFamily => new FontFamily("Segoe UI Bold");

        internal static Uri GetResourceUri(string filename)
        {
            var assemblyName = typeof(Assets).Assembly.GetName().Name;
            return new Uri($"pack://application:,,,/{assemblyName};Component/Gooey/Resources/{filename}");
        }
    }
}
