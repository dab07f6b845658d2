// Stand-in for the Windows Phone Toolkit's context menu (Microsoft.Phone.Controls: ContextMenu,
// MenuItem, ContextMenuService): a menu attached to an element opens over the page; tapping one of
// its items clicks it and closes the menu.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Phone.Controls
{
    public class ContextMenu : ItemsControl
    {
        bool _isOpen;

        /// <summary>
        /// The element the menu is attached to.
        /// </summary>
        public DependencyObject Owner { get; set; }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                var handler = value ? Opened : Closed;
                if (handler != null)
                    handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;

        public void Open()
        {
            IsOpen = true;
        }

        /// <summary>
        /// The menu lies over the page, not inside its owner: a tap on it goes no further.
        /// </summary>
        internal override void OnGesture(RoutedEventArgs e)
        {
            var tap = e as GestureEventArgs;
            if (tap != null)
                tap.Handled = true;
        }
    }

    public class MenuItem : ContentControl
    {
        public object Header { get; set; }

        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            var menu = Parent as ContextMenu;
            if (menu != null)
                menu.IsOpen = false;
            if (Click != null)
                Click(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal override void OnGesture(RoutedEventArgs e)
        {
            if (e is GestureEventArgs && IsEnabled)
                OnClick();
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata(null));

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
            if (value != null)
            {
                value.Owner = element;
                var owner = element as FrameworkElement;
                if (owner != null)
                    owner.Adopt(value);
            }
        }
    }
}
