/*
 * Lays out a minimise button and a close image button side by side at the top-right of its
 * container, and turns their clicks into its own MinimiseClick and CloseClick events. Each
 * button's Click goes through a protected virtual On method, so a subclass can override that step.
 * Only the close button can be disabled from outside, through IsCloseButtonEnabled.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace Daybreak.Gooey
{
    public class SleekCaptionBar : StackPanel
    {
        private readonly SleekImageButton _closeButton;

        public SleekCaptionBar()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(0, 16, 16, 0);

            // Both buttons take their layout size from their default image, and the 5-pixel right
            // margin keeps minimise apart from close.
            var minimiseButton = new SleekImageButton(
                Assets.GetResourceUri("caption-bar-minimize-default.png"),
                Assets.GetResourceUri("caption-bar-minimize-on.png"))
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 5, 0)
            };
            minimiseButton.Click += (s, a) => OnMinimiseClick();
            Children.Add(minimiseButton);

            _closeButton = new SleekImageButton(
                Assets.GetResourceUri("caption-bar-close-default.png"),
                Assets.GetResourceUri("caption-bar-close-on.png"))
            {
                VerticalAlignment = VerticalAlignment.Bottom
            };
            _closeButton.Click += (s, a) => OnCloseClick();
            Children.Add(_closeButton);
        }

        public event EventHandler MinimiseClick;
        public event EventHandler CloseClick;

        /// <summary>
        /// Disabling the close button stops its hover image swap and its click, while the minimise
        /// button stays active.
        /// </summary>
        public bool IsCloseButtonEnabled
        {
            get { return _closeButton.Enabled; }
            set { _closeButton.Enabled = value; }
        }

        protected virtual void OnMinimiseClick()
        {
            MinimiseClick?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnCloseClick()
        {
            CloseClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
