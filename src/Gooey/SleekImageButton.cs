/*
 * Acts as an image button. It shows a default bitmap, swaps to a hover bitmap while the pointer is
 * over it, and raises Click when a mouse button is released. The Enabled flag gates both the swap
 * and the click, and layout always gets the default bitmap's pixel size.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

#endregion

namespace Daybreak.Gooey
{
    public class SleekImageButton : SleekElement
    {
        private readonly Size _size;
        private readonly Image _image;
        private readonly BitmapImage _defaultImage;
        private readonly BitmapImage _hoverImage;

        public SleekImageButton(Uri defaultUri, Uri hoverUri)
        {
            Enabled = true;

            _defaultImage = new BitmapImage(defaultUri);
            _hoverImage = new BitmapImage(hoverUri);

            // Only the default image's dimensions are used, so the hover image is drawn in the
            // same box.
            _size = new Size(_defaultImage.PixelWidth, _defaultImage.PixelHeight);

            _image = new Image
            {
                Source = _defaultImage
            };

            Children.Add(_image);
        }

        public bool Enabled { get; set; }

        public event EventHandler Click;

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (Enabled)
                _image.Source = _hoverImage;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (Enabled)
                _image.Source = _defaultImage;
        }

        /// <summary>
        /// Handles the release of any mouse button reaching this element; when Enabled is false the
        /// release is ignored.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (Enabled)
                OnClick();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return _size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _image.Arrange(new Rect(_size));
            return _size;
        }

        protected virtual void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
