/*
 * Adds an extension that walks up the visual tree from an element's parent and returns the nearest
 * ancestor of type T, or null when none exists.
 */
using System.Windows;
using System.Windows.Media;

namespace DataAcquisition.Views.Charts
{
    public static class VisualTreeHelperExtensions
    {
        public static T FindParent<T>(this DependencyObject child)
            where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typed) return typed;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
