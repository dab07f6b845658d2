// Part of the launcher: the phone's screen as text — the page's address, what its elements show
// (named ones by name), each list's items as their templates show them, the selected pivot or
// panorama item (a panorama with its background picture), open pickers, popups and context
// menus, and the app bar.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Elravex.Launcher
{
    static class Screen
    {
        public static string Render(PhoneApplicationFrame frame)
        {
            var text = new StringBuilder();
            text.AppendLine("page " + (frame.CurrentSource == null ? "(none)" : frame.CurrentSource.OriginalString));
            var page = frame.Content as UIElement;
            if (page != null)
                Walk(page, 1, text);
            foreach (var popup in System.Windows.Media.VisualTreeHelper.GetOpenPopups())
                text.AppendLine("  popup:").Append(Render(popup.Child, 2));
            foreach (var menu in Shown(page).Select(ContextMenuService.GetContextMenu).Where(m => m != null && m.IsOpen))
                text.AppendLine("  context menu: " + string.Join(" | ", menu.Items.OfType<MenuItem>().Select(i => ItemText(i.Header))));
            var phonePage = frame.Content as PhoneApplicationPage;
            var bar = phonePage == null ? null : phonePage.ApplicationBar;
            if (bar != null && bar.IsVisible && bar.Buttons.Count + bar.MenuItems.Count > 0)
                text.AppendLine("  app bar: " + string.Join(" | ", bar.Buttons.Cast<ApplicationBarMenuItem>().Select(BarText))
                    + (bar.MenuItems.Count > 0 ? "  menu: " + string.Join(" | ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(BarText)) : ""));
            return text.ToString();
        }

        /// <summary>
        /// What an element shows, as the screen's lines at that depth.
        /// </summary>
        internal static string Render(UIElement element, int depth)
        {
            var text = new StringBuilder();
            Walk(element, depth, text);
            return text.ToString();
        }

        static string BarText(ApplicationBarMenuItem item)
        {
            return item.IsEnabled ? item.Text : "(" + item.Text + ")";
        }

        static void Walk(DependencyObject node, int depth, StringBuilder text)
        {
            var element = node as UIElement;
            if (element == null || IsHidden(element))
                return;
            string line = Describe(element);
            var name = (element as FrameworkElement)?.Name;
            if (line != null || IsList(element))
            {
                line = line ?? "list";
                text.Append(' ', depth * 2).AppendLine(string.IsNullOrEmpty(name) ? line : name + ": " + line);
                depth++;
            }
            if (element is ListPicker && !IsList(element))
                return;
            if (IsList(element))
            {
                var items = Items(element);
                int selected = element is Selector ? ((Selector)element).SelectedIndex : -1;
                for (int i = 0; i < items.Count; i++)
                    text.Append(' ', depth * 2).AppendLine((i == selected ? "*[" : "[") + i + "] " + items[i]);
                return;
            }
            var selector = element as Selector;
            if (selector is Pivot || selector is Panorama)
            {
                var current = selector.SelectedItem as DependencyObject;
                if (current != null)
                    Walk(current, depth, text);
                return;
            }
            foreach (var child in element.VisualChildren)
                Walk(child, depth, text);
        }

        /// <summary>
        /// What an element shows of itself, or null when it shows only its children.
        /// </summary>
        static string Describe(UIElement element)
        {
            var textBlock = element as TextBlock;
            if (textBlock != null)
                return string.IsNullOrEmpty(textBlock.Text) ? null : "\"" + textBlock.Text + "\"";
            var textBox = element as TextBox;
            if (textBox != null)
                return "text box \"" + textBox.Text + "\"";
            var toggle = element as ToggleSwitch;
            if (toggle != null)
                return (toggle.IsChecked == true ? "on" : "off") + Quoted(toggle.Content);
            var check = element as ToggleButton;
            if (check != null)
                return (check.IsChecked == true ? "checked" : "unchecked") + Quoted(check.Content);
            var picker = element as ListPicker;
            if (picker != null)
                return "picker" + (picker.IsOpen ? " (open)" : "") + ", picked: "
                    + ItemText(picker.SelectedIndex >= 0 ? picker.Containers[picker.SelectedIndex] : null);
            var selector = element as Selector;
            if (selector is Pivot || selector is Panorama)
            {
                string title = ItemText(selector is Pivot ? ((Pivot)selector).Title : ((Panorama)selector).Title);
                var headers = selector.Items.Select((item, i) => (i == selector.SelectedIndex ? "*" : "") + "[" + i + "] " + ItemText(Header(item)));
                // A panorama names its background picture.
                var brush = selector is Panorama ? ((Panorama)selector).Background as ImageBrush : null;
                var background = brush == null ? null : brush.ImageSource as BitmapImage;
                return (selector is Pivot ? "pivot" : "panorama") + (title.Length > 0 ? " " + title : "")
                    + (background == null || background.UriSource == null ? "" : " (background " + background.UriSource.OriginalString + ")") + ": " + string.Join(" | ", headers);
            }
            var content = element as ContentControl;
            if (content != null && content.Content is string)
                return "[" + content.Content + "]";
            return ImageText(element);
        }

        /// <summary>
        /// An image shows its picture, named by its address.
        /// </summary>
        static string ImageText(UIElement element)
        {
            var image = element as Image;
            var bitmap = image == null ? null : image.Source as BitmapImage;
            return bitmap == null || bitmap.UriSource == null ? null : "image " + bitmap.UriSource.OriginalString;
        }

        static string Quoted(object content)
        {
            return content == null ? "" : " \"" + ItemText(content) + "\"";
        }

        static object Header(object item)
        {
            return item is PivotItem ? ((PivotItem)item).Header : item is PanoramaItem ? ((PanoramaItem)item).Header : item;
        }

        /// <summary>
        /// Lists show their items, each as one line (the list picker only while open).
        /// </summary>
        static bool IsList(UIElement element)
        {
            if (element is ListPicker)
                return ((ListPicker)element).IsOpen;
            return element is LongListBase || (element is ItemsControl && !(element is Pivot) && !(element is Panorama) && !(element is ContextMenu));
        }

        /// <summary>
        /// Each item as its container shows it, marked while a multi-selector selects.
        /// </summary>
        static IList<string> Items(UIElement list)
        {
            var labels = Labels(list);
            var multi = list as LongListMultiSelector;
            if (multi == null || !multi.IsSelectionEnabled)
                return labels;
            return labels.Select((label, i) => (multi.SelectedItems.Contains(multi.ShownItems[i]) ? "(x) " : "( ) ") + label).ToList();
        }

        /// <summary>
        /// What names each item of a list (its shown text) or of a pivot or panorama (its header);
        /// null for an element that has no items.
        /// </summary>
        internal static List<string> Labels(UIElement list)
        {
            if (list is Pivot || list is Panorama)
                return ((ItemsControl)list).Items.Select(item => ItemText(Header(item))).ToList();
            if (list is LongListBase)
                return ((LongListBase)list).ItemContainers.Select(ItemText).ToList();
            if (list is ItemsControl)
                return ((ItemsControl)list).Containers.Select(ItemText).ToList();
            return null;
        }

        /// <summary>
        /// The elements on the screen: those not collapsed, of a pivot or panorama only its
        /// current item.
        /// </summary>
        internal static IEnumerable<UIElement> Shown(UIElement root)
        {
            if (root == null || IsHidden(root))
                yield break;
            yield return root;
            var selector = root as Selector;
            var children = selector is Pivot || selector is Panorama ? new[] { selector.SelectedItem as DependencyObject } : root.VisualChildren;
            foreach (var child in children.OfType<UIElement>())
            {
                foreach (var inner in Shown(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// Collapsed, unless it is an open picker: that shows its items on a page of their own.
        /// </summary>
        static bool IsHidden(UIElement element)
        {
            return element.Visibility == Visibility.Collapsed && !(element is ListPicker && ((ListPicker)element).IsOpen);
        }

        /// <summary>
        /// The texts an item or element shows, joined; a plain value as itself.
        /// </summary>
        internal static string ItemText(object shown)
        {
            var element = shown as DependencyObject;
            if (element == null)
                return shown == null ? "" : shown.ToString();
            var texts = new List<string>();
            Texts(element, texts);
            return string.Join(" | ", texts);
        }

        static void Texts(DependencyObject node, List<string> texts)
        {
            var element = node as UIElement;
            if (element == null || element.Visibility == Visibility.Collapsed)
                return;
            var textBlock = element as TextBlock;
            if (textBlock != null && !string.IsNullOrEmpty(textBlock.Text))
                texts.Add(textBlock.Text);
            var textBox = element as TextBox;
            if (textBox != null)
                texts.Add(textBox.Text);
            if (ImageText(element) != null)
                texts.Add(ImageText(element));
            var content = element as ContentControl;
            if (content != null && content.Content != null && !(content.Content is UIElement))
                texts.Add(content.Content.ToString());
            foreach (var child in element.VisualChildren)
                Texts(child, texts);
        }
    }
}
