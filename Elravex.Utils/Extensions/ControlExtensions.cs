/*
 * Helpers for controls: moving to a named visual state, finding a visual state group on a
 * control's template root, and checking for design mode.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Elravex.Utils.Extensions
{
    public static class ControlExtensions
    {
        /// <summary>
        /// 改变指定visual state
        /// </summary>
        public static void GoToVisualState(this Control control, string state)
        {
            // Defaults to animated transitions.
            GoToVisualState(control, state, true);
        }

        /// <summary>
        /// 改变指定visual state,并启动动画
        /// </summary>
        public static void GoToVisualState(this Control control, string state, bool useTransitions)
        {
            // The bool that GoToState returns is dropped, so an unknown state name leaves the
            // control as it was, with no signal to the caller.
            VisualStateManager.GoToState(control, state, useTransitions);
        }

        /// <summary>
        /// 获取指定的state
        /// </summary>
        public static VisualStateGroup TryGetVisualStateGroup(this Control control, string groupName)
        {
            FrameworkElement root = GetImplementationRoot(control);
            if (root == null)
            {
                return null;
            }

            // Group names match by ordinal, case-sensitive comparison, and the first match wins;
            // if nothing matches, null is returned.
            return (from @group in VisualStateManager.GetVisualStateGroups(root).OfType<VisualStateGroup>()
                    where string.CompareOrdinal(groupName, @group.Name) == 0
                    select @group).FirstOrDefault();
        }

        public static FrameworkElement GetImplementationRoot(DependencyObject dependencyObject)
        {
            // The template root is taken to be the sole visual child; with zero or several
            // children, for example before a template is applied, null is returned.
            if (1 != VisualTreeHelper.GetChildrenCount(dependencyObject))
            {
                return null;
            }

            return VisualTreeHelper.GetChild(dependencyObject, 0) as FrameworkElement;
        }

        /// <summary>
        /// 判断是否为设计模式
        /// </summary>
        public static bool IsInDesignMode(this Control control)
        {
            return DesignerProperties.GetIsInDesignMode(control);
        }
    }
}
