// Stand-in for Silverlight's items controls (System.Windows.Controls): ItemsControl, Selector,
// ListBox, ListBoxItem. Each item gets a container (the item itself when it is an element) whose
// DataContext is the item and whose content is built from the ItemTemplate; the containers are
// made again whenever the items or the source collection change. Nothing is laid out or drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    /// <summary>
    /// The items of an items control: those added to it, or a copy of its ItemsSource.
    /// </summary>
    public sealed class ItemCollection : ObservableCollection<object>
    {
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(OnItemsSourceChanged));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), new PropertyMetadata((d, e) => ((ItemsControl)d).Regenerate()));

        readonly List<DependencyObject> _containers = new List<DependencyObject>();
        bool _copyingSource;

        public ItemsControl()
        {
            Items = new ItemCollection();
            Items.CollectionChanged += (sender, e) =>
            {
                if (!_copyingSource)
                    OnItemsChanged(e);
            };
        }

        public ItemCollection Items { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// The container made for each item, in order.
        /// </summary>
        internal IList<DependencyObject> Containers
        {
            get { return _containers; }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get
            {
                var templated = base.VisualChildren;
                return templated.Count > 0 ? templated : new List<DependencyObject>(_containers);
            }
        }

        static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            var oldSource = e.OldValue as INotifyCollectionChanged;
            if (oldSource != null)
                oldSource.CollectionChanged -= control.OnSourceCollectionChanged;
            var newSource = e.NewValue as INotifyCollectionChanged;
            if (newSource != null)
                newSource.CollectionChanged += control.OnSourceCollectionChanged;
            control.CopySource();
        }

        void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                CopySource();
            else
                Dispatcher.BeginInvoke(CopySource);
        }

        void CopySource()
        {
            _copyingSource = true;
            try
            {
                Items.Clear();
                if (ItemsSource != null)
                {
                    foreach (var item in ItemsSource.Cast<object>().ToList())
                        Items.Add(item);
                }
            }
            finally
            {
                _copyingSource = false;
            }
            OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// The items changed: their containers are made again.
        /// </summary>
        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            Regenerate();
        }

        void Regenerate()
        {
            _containers.Clear();
            foreach (var item in Items)
            {
                var container = IsItemItsOwnContainerOverride(item) ? (DependencyObject)item : GetContainerForItemOverride();
                Adopt(container);
                PrepareContainerForItemOverride(container, item);
                _containers.Add(container);
            }
        }

        protected virtual bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }

        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return new ContentControl();
        }

        /// <summary>
        /// A made container shows its item through the ItemTemplate, with the item as its
        /// DataContext.
        /// </summary>
        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            var container = element as ContentControl;
            if (container == null || container == item)
                return;
            container.DataContext = item;
            container.Content = ItemTemplate != null ? ItemTemplate.LoadContent() : item;
        }
    }

    public abstract class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).Select((int)e.NewValue)));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata((d, e) => ((Selector)d).Select(((Selector)d).Items.IndexOf(e.NewValue))));

        object _selected;
        bool _selecting;

        /// <summary>
        /// Set by a selector that selects its first item once it has items and none is selected
        /// (pivot, panorama, picker); with FirstSelectionTold unset, that first choice raises no
        /// SelectionChanged.
        /// </summary>
        internal bool SelectsFirstItem;
        internal bool FirstSelectionTold;

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Selects the item at the index (none when it is out of range), keeps SelectedIndex and
        /// SelectedItem in step, and tells of a change.
        /// </summary>
        void Select(int index, bool quiet = false)
        {
            if (_selecting)
                return;
            if (index >= Items.Count)
                index = -1;
            object item = index < 0 ? null : Items[index];
            _selecting = true;
            try
            {
                SetValue(SelectedIndexProperty, index);
                SetValue(SelectedItemProperty, item);
            }
            finally
            {
                _selecting = false;
            }
            if (Equals(item, _selected))
                return;
            var removed = _selected == null ? new object[0] : new[] { _selected };
            var added = item == null ? new object[0] : new[] { item };
            _selected = item;
            if (!quiet)
                OnSelectionChanged(new SelectionChangedEventArgs(removed, added));
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, e);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Select(Items.IndexOf(_selected));
            if (SelectsFirstItem && SelectedIndex < 0 && Items.Count > 0)
                Select(0, !FirstSelectionTold);
        }
    }

    public class ListBox : Selector
    {
        readonly List<object> _selectedItems = new List<object>();

        /// <summary>
        /// The selected items: the selected one, as only single selection is used.
        /// </summary>
        public IList SelectedItems
        {
            get { return _selectedItems; }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            _selectedItems.Clear();
            if (SelectedItem != null)
                _selectedItems.Add(SelectedItem);
            base.OnSelectionChanged(e);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItem();
        }

        /// <summary>
        /// Nothing scrolls here: every item is shown.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }
    }

    public class ListBoxItem : ContentControl
    {
    }
}
