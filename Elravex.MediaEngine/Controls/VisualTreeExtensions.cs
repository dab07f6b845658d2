/*
 * Extension methods over VisualTreeHelper. They give the direct visual children of an element, its
 * visual parent as a FrameworkElement, and a breadth-first walk of every FrameworkElement below an
 * element.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Walks of the visual tree that the controls use.
    /// </summary>
    public static class VisualTreeExtensions
    {
        public static IEnumerable<DependencyObject> GetVisualChildren(this DependencyObject element)
        {
            // The count is read once, before the first child is yielded; the children themselves
            // are fetched as the caller iterates.
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                yield return VisualTreeHelper.GetChild(element, i);
            }
        }

        public static FrameworkElement GetVisualParent(this FrameworkElement element)
        {
            // Null when the parent is missing or is not a FrameworkElement.
            return VisualTreeHelper.GetParent(element) as FrameworkElement;
        }

        /// <summary>
        /// The elements below this one, nearest first.
        /// </summary>
        public static IEnumerable<FrameworkElement> GetLogicalChildrenBreadthFirst(this FrameworkElement element)
        {
            // The walk starts from the direct children, so the element itself is never returned;
            // each level is dequeued before the next, which gives nearest first.
            var queue = new Queue<DependencyObject>(element.GetVisualChildren());
            while (queue.Count > 0)
            {
                var child = queue.Dequeue();
                var frameworkElement = child as FrameworkElement;
                // Visual objects that are not FrameworkElements are not returned, but their
                // children are still queued and walked.
                if (frameworkElement != null)
                {
                    yield return frameworkElement;
                }
                foreach (var inner in child.GetVisualChildren())
                {
                    queue.Enqueue(inner);
                }
            }
        }
    }
}
