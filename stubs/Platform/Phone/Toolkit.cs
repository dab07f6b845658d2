// Stand-in for the phone's shell controls and the Windows Phone Toolkit's
// (Microsoft.Phone.Controls): Panorama, Pivot, LongListSelector, LongListMultiSelector,
// ListPicker, ToggleSwitch. They hold their items, selection and state as the pages set and read
// them; each list builds its items from its template (Items.cs). Nothing is laid out, scrolled or
// animated: every item is shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Microsoft.Phone.Controls
{
    public class Panorama : Selector
    {
        public Panorama()
        {
            SelectsFirstItem = true;
        }

        public object Title { get; set; }
        public System.Windows.Media.Brush Background { get; set; }

        /// <summary>
        /// The item the panorama opens on: it becomes the selected one.
        /// </summary>
        public object DefaultItem
        {
            get { return SelectedItem; }
            set { SelectedItem = value; }
        }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>
    /// Once shown, a pivot tells the item it opens on, if no change was told before.
    /// </summary>
    public class Pivot : Selector
    {
        bool _told;

        public Pivot()
        {
            SelectsFirstItem = true;
            Loaded += (sender, e) =>
            {
                if (!_told && SelectedItem != null)
                    OnSelectionChanged(new SelectionChangedEventArgs(new object[0], new[] { SelectedItem }));
            };
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            _told = true;
            base.OnSelectionChanged(e);
        }

        public object Title { get; set; }
        public bool IsLocked { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public enum LongListSelectorItemKind
    {
        Item,
        GroupHeader,
        GroupFooter,
        ListHeader,
        ListFooter
    }

    public class ItemRealizationEventArgs : EventArgs
    {
        internal ItemRealizationEventArgs(LongListSelectorItemKind kind)
        {
            ItemKind = kind;
        }

        public LongListSelectorItemKind ItemKind { get; private set; }
    }

    /// <summary>
    /// What the two long lists share here (the phone's have no common base): the source, its
    /// items (the groups' items, when grouped) built from the ItemTemplate, and the list footer.
    /// The footer is realized each time the list goes from empty to filled, as when the user
    /// first scrolls to its end: at the layout pass, a frame after the items last changed.
    /// </summary>
    public abstract class LongListBase : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList), typeof(LongListBase), new PropertyMetadata((d, e) => ((LongListBase)d).Refill()));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(LongListBase), new PropertyMetadata((d, e) => ((LongListBase)d)._items.ItemTemplate = (DataTemplate)e.NewValue));

        readonly ItemsControl _items = new ItemsControl();
        readonly List<INotifyCollectionChanged> _watched = new List<INotifyCollectionChanged>();
        FrameworkElement _footer;
        DataTemplate _footerTemplate;
        readonly DispatcherTimer _layout = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };

        protected LongListBase()
        {
            Adopt(_items);
            _layout.Tick += (sender, e) =>
            {
                _layout.Stop();
                if (_items.Items.Count > 0 && ItemRealized != null)
                    ItemRealized(this, new ItemRealizationEventArgs(LongListSelectorItemKind.ListFooter));
            };
        }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplate ListFooterTemplate
        {
            get { return _footerTemplate; }
            set
            {
                _footerTemplate = value;
                _footer = value == null ? null : (FrameworkElement)value.LoadContent();
                Adopt(_footer);
            }
        }

        bool _isGroupingEnabled;

        public bool IsGroupingEnabled
        {
            get { return _isGroupingEnabled; }
            set
            {
                _isGroupingEnabled = value;
                Refill();
            }
        }

        public event EventHandler<ItemRealizationEventArgs> ItemRealized;

        /// <summary>
        /// The items shown, in order, and the container of each.
        /// </summary>
        internal IList<object> ShownItems
        {
            get { return _items.Items; }
        }

        internal IList<DependencyObject> ItemContainers
        {
            get { return _items.Containers; }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get
            {
                var children = new List<DependencyObject> { _items };
                if (_footer != null)
                    children.Add(_footer);
                return children;
            }
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                Refill();
            else
                Dispatcher.BeginInvoke(Refill);
        }

        /// <summary>
        /// Shows the source's items again, listening to the source (and, grouped, each group).
        /// </summary>
        internal void Refill()
        {
            foreach (var watched in _watched)
                watched.CollectionChanged -= OnCollectionChanged;
            _watched.Clear();
            var shown = new List<object>();
            var source = ItemsSource;
            if (source != null)
            {
                Watch(source);
                foreach (var entry in source.Cast<object>().ToList())
                {
                    var group = entry as IEnumerable;
                    if (IsGroupingEnabled && group != null && !(entry is string))
                    {
                        Watch(group);
                        shown.AddRange(group.Cast<object>());
                    }
                    else
                        shown.Add(entry);
                }
            }
            bool wasEmpty = _items.Items.Count == 0;
            _items.ItemsSource = shown;
            OnItemsShown();
            if ((wasEmpty || _layout.IsEnabled) && shown.Count > 0 && _footer != null && ItemRealized != null)
            {
                _layout.Stop();
                _layout.Start();
            }
        }

        void Watch(object collection)
        {
            var notifying = collection as INotifyCollectionChanged;
            if (notifying == null)
                return;
            notifying.CollectionChanged += OnCollectionChanged;
            _watched.Add(notifying);
        }

        /// <summary>
        /// The shown items changed: a selection of items no longer shown is dropped.
        /// </summary>
        internal virtual void OnItemsShown()
        {
        }
    }

    public class LongListSelector : LongListBase
    {
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(LongListSelector), new PropertyMetadata((d, e) => ((LongListSelector)d).OnSelectedItemChanged(e.OldValue, e.NewValue)));

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        void OnSelectedItemChanged(object oldItem, object newItem)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, newItem == null ? new object[0] : new[] { newItem }));
        }

        internal override void OnItemsShown()
        {
            if (SelectedItem != null && !ShownItems.Contains(SelectedItem))
                SelectedItem = null;
        }

        /// <summary>
        /// Nothing scrolls here: every item is shown.
        /// </summary>
        public void ScrollTo(object item)
        {
        }
    }

    /// <summary>
    /// Selecting an item turns selection mode on; unselecting the last, or turning the mode off,
    /// ends it and empties the selection.
    /// </summary>
    public class LongListMultiSelector : LongListBase
    {
        public static readonly DependencyProperty IsSelectionEnabledProperty =
            DependencyProperty.Register("IsSelectionEnabled", typeof(bool), typeof(LongListMultiSelector), new PropertyMetadata(false, (d, e) => ((LongListMultiSelector)d).OnIsSelectionEnabledChanged(e)));

        readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();

        public LongListMultiSelector()
        {
            _selectedItems.CollectionChanged += OnSelectedItemsChanged;
        }

        public bool IsSelectionEnabled
        {
            get { return (bool)GetValue(IsSelectionEnabledProperty); }
            set { SetValue(IsSelectionEnabledProperty, value); }
        }

        public IList SelectedItems
        {
            get { return _selectedItems; }
        }

        public event SelectionChangedEventHandler SelectionChanged;
        public event DependencyPropertyChangedEventHandler IsSelectionEnabledChanged;

        void OnIsSelectionEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                _selectedItems.Clear();
            if (IsSelectionEnabledChanged != null)
                IsSelectionEnabledChanged(this, e);
        }

        void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var removed = e.Action == NotifyCollectionChangedAction.Reset ? new object[0] : (IList)e.OldItems ?? new object[0];
            if (SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(removed, (IList)e.NewItems ?? new object[0]));
            if (_selectedItems.Count > 0)
                IsSelectionEnabled = true;
            else if (e.Action != NotifyCollectionChangedAction.Add)
                IsSelectionEnabled = false;
        }

        internal override void OnItemsShown()
        {
            foreach (var item in _selectedItems.Where(i => !ShownItems.Contains(i)).ToList())
                _selectedItems.Remove(item);
        }
    }

    /// <summary>
    /// A picker always has an item selected once it has items, and tells that choice. Open()
    /// shows its items for a pick (the launcher lists them) until one is picked.
    /// </summary>
    public class ListPicker : Selector
    {
        public ListPicker()
        {
            SelectsFirstItem = true;
            FirstSelectionTold = true;
        }

        internal bool IsOpen { get; set; }

        public bool Open()
        {
            IsOpen = true;
            return true;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            IsOpen = false;
            base.OnSelectionChanged(e);
        }

        /// <summary>
        /// The picker selects its first item by itself only while no binding gives its selection.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            SelectsFirstItem = !BindingOperations.IsBound(this, "SelectedIndex") && !BindingOperations.IsBound(this, "SelectedItem");
            base.OnItemsChanged(e);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListPickerItem();
        }
    }

    public class ListPickerItem : ContentControl
    {
    }

    /// <summary>
    /// A switch: a tap turns it on or off, raising Checked or Unchecked (as the toggle button it
    /// is here).
    /// </summary>
    public class ToggleSwitch : ToggleButton
    {
    }
}
