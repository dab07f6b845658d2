using System.Windows;
using System.Windows.Media;

namespace Elravex.LanreLin.Controls
{
    public static class VisualTreeExtension
    {
        /// <summary>
        /// The nearest element above this one in the visual tree that is a T; null when none is.
        /// </summary>
        public static T GetParentByType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is T)
                    return (T)parent;
            }
            return null;
        }
    }
}
