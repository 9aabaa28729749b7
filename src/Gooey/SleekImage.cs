/*
 * Displays one bitmap at its native pixel size. The constructor loads the image from the URI and
 * records its pixel width and height, and both layout passes report that size whatever space the
 * parent offers.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

#endregion

namespace Daybreak.Gooey
{
    public class SleekImage : SleekElement
    {
        public SleekImage(Uri uri)
        {
            var bi = new BitmapImage(uri);
            Size = new Size(bi.PixelWidth, bi.PixelHeight);

            Image = new Image
            {
                Source = bi
            };

            Children.Add(Image);
        }

        public Size Size { get; }
        public Image Image { get; }

        protected override Size MeasureOverride(Size availableSize)
        {
            return Size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Places the child at the origin in the recorded size and ignores finalSize.
            Image.Arrange(new Rect(Size));
            return Size;
        }
    }
}
