/*
 * Base element that owns a child collection whose visual parent is itself. It exposes that
 * collection through VisualChildrenCount and GetVisualChild so the children render and are
 * hit-tested. Subclasses must measure and arrange them.
 */
#region

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#endregion

namespace Daybreak.Gooey
{
    public class SleekElement : FrameworkElement
    {
        protected readonly UIElementCollection Children;

        public SleekElement()
        {
            SnapsToDevicePixels = true;
            Children = new UIElementCollection(this, null);
        }

        protected override int VisualChildrenCount => Children.Count;

        protected override Visual GetVisualChild(int index)
        {
            return Children[index];
        }
    }
}
