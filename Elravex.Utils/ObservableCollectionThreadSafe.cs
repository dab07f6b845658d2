/*
 * Extends ObservableCollection with batched range changes, sorting that can be deferred while
 * loading, and change notifications delivered on a dispatcher thread. AddRange and RemoveRange set
 * _isInRange so that OnCollectionChanged swallows the base class's per-item notifications, then
 * they raise one notification for the whole batch. Sort calls build a LINQ ordering and hand it to
 * ApplySort, which wraps the reordering in an action run by RunDataOpt. That action runs at once
 * when IsLoading is false and is otherwise queued until IsLoading returns to false.
 * OnCollectionChanged delivers the event to each subscriber through its target object's dispatcher
 * or the application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Elravex.Utils
{
    /// <summary>
    /// Class ObservableCollectionThreadSafe.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservableCollectionThreadSafe<T>
        : ObservableCollection<T>
    {

        /// <summary>
        /// 新加集合的时候触发
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Backs IsLoading; while it is true, sort operations wait in mDataOptQueue.
        /// </summary>
        bool _isLoading;

        /// <summary>加载状态改变
        /// 
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                // Only a real change runs OnLoadingStateChanged, so setting the same value twice
                // neither drains the queue nor raises PropertyChanged.
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnLoadingStateChanged();
                }
            }
        }
        /// <summary>
        /// 加载状态改变掉的方法
        /// </summary>
        void OnLoadingStateChanged()
        {
            // Drains queued operations before announcing the new state. The drain only does work
            // when loading has just ended.
            OnCollectionDataChanged();
            OnPropertyChanged(new PropertyChangedEventArgs("IsLoading"));
        }

        /// <summary>
        /// FIFO of deferred operations, so queued sorts run in the order they were requested.
        /// </summary>
        private readonly Queue<Action> mDataOptQueue = new Queue<Action>();

        public ObservableCollectionThreadSafe()
        {
            // Raises no notification, because _isLoading already defaults to false; the items
            // constructor relies on that same default.
            IsLoading = false;
        }

        public ObservableCollectionThreadSafe(IEnumerable<T> items)
            : base(items)
        {
        }
        
        void RunDataOpt(Action action)
        {
            // When not loading, the action runs inline, so the caller's thread performs the
            // reordering and raises the Move notifications.
            if (!IsLoading)
            {
                action();
                return;
            }

            mDataOptQueue.Enqueue(action);
        }

        bool _isInRange;
        public void AddRange(IEnumerable<T> items)
        {
            // Null or empty input is a no-op with no notification. items is enumerated here, in
            // the loop and again by ToList, so a lazily computed sequence is evaluated up to three
            // times.
            if (items == null || items.Count() == 0)
                return;

            // While this flag is set, each base.Add still updates the list, but
            // OnCollectionChanged drops its notification.
            _isInRange = true;
            foreach (T t in items)
                base.Add(t);
            _isInRange = false;

            // One Add notification carries all added items, e.g. adding x and y gives a single
            // event whose NewItems are [x, y].
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add, items.ToList());
            OnCollectionChanged(e);
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            // Unlike AddRange there is no null or empty check. Remove does nothing for an item
            // that is not present, yet the later notification still lists every passed item.
            _isInRange = true;
            foreach (T t in items)
                base.Remove(t);
            _isInRange = false;

            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove, items.ToList());
            OnCollectionChanged(e);
        }

        void OnCollectionDataChanged()
        {
            if (!IsLoading)
            {
                while (mDataOptQueue.Count > 0)
                {
                    Action action = mDataOptQueue.Dequeue();
                    action();
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // BlockReentrancy is held for the whole dispatch, and the using releases it on every
            // return path.
            using (BlockReentrancy())
            {
                // Swallows the per-item notifications raised by base.Add and base.Remove inside
                // AddRange or RemoveRange.
                if (_isInRange)
                    return;

                NotifyCollectionChangedEventHandler eventHandler = CollectionChanged;
                if (eventHandler == null)
                    return;

                // Each subscriber is handled separately so that each can be reached through its
                // own dispatcher.
                Delegate[] delegates = eventHandler.GetInvocationList();

                // 总是以UI线程做集合变更通知
                foreach (NotifyCollectionChangedEventHandler handler in delegates)
                {
                    Action action = null;
                    Action actionOnUIThread = null;
                    DependencyObject dependencyObject = handler.Target as DependencyObject;
                    // A handler whose target is a DependencyObject owned by another thread is
                    // queued on that object's dispatcher and runs later.
                    if (dependencyObject != null && !dependencyObject.CheckAccess())
                    {
                        Dispatcher dispatcher = dependencyObject.Dispatcher;
                        action = () => handler(this, e);

                        dispatcher.BeginInvoke(action);
                    }
                    else
                    {
                        // Static handlers, handlers whose target is not a DependencyObject, and
                        // handlers whose target is already accessible go to the application
                        // dispatcher. They are invoked directly when already on it and queued
                        // otherwise.
                        Dispatcher dispatcherObject = Deployment.Current.Dispatcher;
                        actionOnUIThread = () => handler(this, e);
                        if (dispatcherObject.CheckAccess())
                            actionOnUIThread();
                        else
                            dispatcherObject.BeginInvoke(actionOnUIThread);
                    }
                }
            }
        }

        /// <summary>
        /// 排序，双键
        /// </summary>
        /// <param name="keySelector">The key selector.</param>
        /// <param name="thenKeySelector">The then key selector.</param>
        /// <param name="direction">The direction.</param>
        public void Sort<TKey, TCKey>(Func<T, TKey> keySelector, Func<T, TCKey> thenKeySelector, ListSortDirection direction)
        {
            // Directions other than Ascending and Descending match no case and leave the order
            // unchanged.
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    // A null thenKeySelector falls back to single-key ordering.
                    if (thenKeySelector == null)
                    {
                        ApplySort(Items.OrderBy(keySelector));
                    }
                    else
                    {
                        ApplySort(Items.OrderBy(keySelector).ThenBy(thenKeySelector));
                    }
                    break;
                case ListSortDirection.Descending:
                    if (thenKeySelector == null)
                    {
                        ApplySort(Items.OrderByDescending(keySelector));
                    }
                    else
                    {
                        // Only the primary key is descending; ties are ordered by the secondary
                        // key ascending.
                        ApplySort(Items.OrderByDescending(keySelector).ThenBy(thenKeySelector));
                    }
                    break;
            }
        }

        /// <summary>
        /// Sorts the specified key selector.
        /// </summary>
        /// <typeparam name="TKey">The type of the t key.</typeparam>
        /// <param name="keySelector">The key selector.</param>
        /// <param name="direction">The direction.</param>
        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    ApplySort(Items.OrderBy(keySelector));
                    break;
                case ListSortDirection.Descending:
                    ApplySort(Items.OrderByDescending(keySelector));
                    break;
            }
        }

        /// <summary>
        /// Sorts the specified key selector.
        /// </summary>
        /// <typeparam name="TKey">The type of the t key.</typeparam>
        /// <param name="keySelector">The key selector.</param>
        /// <param name="comparer">The comparer.</param>
        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            // Always ascending; the comparer alone decides how keys are ordered.
            ApplySort(Items.OrderBy(keySelector, comparer));
        }

        /// <summary>
        ///  排序集合对象
        /// </summary>
        /// <param name="sortedItems">The sorted items.</param>
        void ApplySort(IEnumerable<T> sortedItems)
        {
            // The ordering is built over Items but only evaluated when this action runs, so a sort
            // queued during loading reflects the collection's contents at that later time.
            Action action = () =>
            {
                try
                {
                    // Materialized before any Move, so the moves cannot disturb the ordering being
                    // enumerated.
                    var sortedItemList = sortedItems.ToList();

                    // Places one item per position. For [c, a, b] sorted to [a, b, c]: at i=0, a
                    // is found at 1 and moved to 0, giving [a, c, b]; at i=1, b is found at 2 and
                    // moved to 1; at i=2, c is already in place.
                    for (int i = 0; i < sortedItemList.Count; i++)
                    {
                        var item = sortedItemList[i];
                        try
                        {
                            int oldIndex = i;
                            // The search starts at i because positions before i are already final.
                            // With duplicates, the first equal item at or after i is taken, which
                            // still produces the sorted order.
                            while (!EqualityComparer<T>.Default.Equals(this[oldIndex], item))
                                oldIndex++;
                            // Each Move raises its own Move notification through
                            // OnCollectionChanged.
                            Move(oldIndex, i);
                        }
                        catch (Exception)
                        {
                            // A failure for one item only skips that item, and the loop carries on
                            // with the next position.
                            if (Debugger.IsAttached)
                                Debugger.Break();
                        }
                    }
                }
                catch (Exception)
                {
                    // Failures while evaluating the ordering, such as a throwing key selector
                    // during ToList, are caught here and leave the order unchanged instead of
                    // propagating.
                    if (Debugger.IsAttached)
                        Debugger.Break();
                }
            };

            // Deferred while IsLoading is true; see RunDataOpt.
            RunDataOpt(action);
        }
    }
}
