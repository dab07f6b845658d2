/*
 * Splits items into the alphabet groups that SortedLocaleGrouping defines for a culture, one Group
 * per uppercased display name, in ascending or reversed order. Items are placed by the group index
 * the locale grouping reports for their IGroupKeyProvider key. Add, Remove and Reset change group
 * contents but keep the set of groups fixed. Sort reorders the groups and then has each group sort
 * its items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Phone.Globalization;

namespace Elravex.Model
{
    public class GroupList<T> : ObservableCollection<Group<T>>
    {
        private readonly SortedLocaleGrouping _sortedLocaleGrouping;
        /// <summary>
        /// Uppercased display names in the grouping's own ascending order; GetGroupIndex results
        /// index into this list whatever order the groups are shown in.
        /// </summary>
        private readonly IList<string> _sortedLocaleGroupingArray;
        private readonly CultureInfo _cultureInfo;

        public IEnumerable<T> AllGroupItemList { get; private set; }

        public GroupList(CultureInfo ci, IEnumerable<T> videos, bool asc = true)
        {
            AllGroupItemList = videos;

            _cultureInfo = ci;
            _sortedLocaleGrouping = new SortedLocaleGrouping(_cultureInfo);
            _sortedLocaleGroupingArray = new List<string>();

            foreach (var item in _sortedLocaleGrouping.GroupDisplayNames)
            {
                _sortedLocaleGroupingArray.Add(item.ToUpper());
            }


                var sortedLocaleGroupingList = _sortedLocaleGroupingArray.ToList();

                if (!asc)
                {
                    sortedLocaleGroupingList.Reverse();
                }

                // Maps each key to the first group created for it, so if two display names
                // uppercase to the same text, both groups are listed but only the first receives
                // items.
                var groupDictionary = new Dictionary<string, Group<T>>();

                foreach (var k in sortedLocaleGroupingList)
                {
                    var group = new Group<T>(ci, k);
                    this.Add(group);
                    if (!groupDictionary.ContainsKey(k))
                        groupDictionary.Add(k, group);
                }

                foreach (var t in videos)
                {
                    // Index 0 is the default: when the grouping supports phonetics, or an item has
                    // no group key provider, the item goes into the first displayed group.
                    var groupIndex = 0;

                    // If !SupportsPhonetics, current sortedLocaleGrouping can't process the language as Phonetics.
                    if (!_sortedLocaleGrouping.SupportsPhonetics)
                    {
                        // Do the grouping according to the selected language.
                        var groupKeyProvider = t as IGroupKeyProvider;
                        if (null != groupKeyProvider)
                        {
                            string groupKey = groupKeyProvider.GetGroupKey();
                            string groupKeyValue = _sortedLocaleGroupingArray[_sortedLocaleGrouping.GetGroupIndex(groupKey)];
                            // Translates into the displayed order. Example: array [#, A, B] shown
                            // descending as [B, A, #]; GetGroupIndex returning 2 gives "B", found
                            // at index 0 of the reversed list.
                            groupIndex = sortedLocaleGroupingList.IndexOf(groupKeyValue);
                        }
                    }

                    // IndexOf gives -1 when the key is absent, and such an item is dropped.
                    if (groupIndex >= 0 && groupIndex < sortedLocaleGroupingList.Count)
                    {
                        var key = sortedLocaleGroupingList[groupIndex];
                        groupDictionary[key].Add(t);
                    }
                }
        }

        public void Remove(T t)
        {
            // Removes only the first occurrence, scanning groups in display order, and does
            // nothing if no group holds the item.
            foreach (var group in this)
            {
                if (group.Contains(t))
                {
                    if (group.Remove(t))
                    {
                        return;
                    }
                }
            }
        }

        public void ClearGroupItems()
        {
            foreach (var group in this)
            {
                group.Clear();
            }
        }

        public void Add(T t)
        {
            // Unlike the constructor, places by GetGroupIndex whether or not phonetics are
            // supported; items without a key provider, or whose key matches no group, are not
            // added.
            var groupKeyProvider = t as IGroupKeyProvider;
            if (groupKeyProvider != null)
            {
                var groupIndex = _sortedLocaleGrouping.GetGroupIndex(groupKeyProvider.GetGroupKey());
                var key = _sortedLocaleGroupingArray[groupIndex];
                foreach (var group in this)
                {
                    if (group.Key == key)
                    {
                        group.Add(t);
                        return;
                    }
                }
            }
        }

        public void Reset(List<T> videos)
        {
            // Groups stay in place; only their items are replaced.
            ClearGroupItems();
            foreach (var video in videos)
            {
                Add(video);
            }
        }

        public int VideoItemCount
        {
            get { return this.Sum(group => group.Count()); }
        }

        public void Sort(bool asc)
        {
            var sortedLocaleGroupingList = _sortedLocaleGroupingArray.ToList();

            if (!asc)
            {
                sortedLocaleGroupingList.Reverse();
            }

            // For each key in the target order, records the first group carrying that key.
            var sortList = new Dictionary<string, Group<T>>();

            foreach (var key in sortedLocaleGroupingList)
            {
                foreach (var itemGroup in this.Where(itemGroup => itemGroup.Key == key))
                {
                    if (!sortList.ContainsKey(key))
                        sortList.Add(key, itemGroup);
                    break;
                }
            }

            var lists = sortList.Values.ToList();

            foreach (var list in lists)
            {
                try
                {
                    // Moves each group to the position it has in lists; a failing Move breaks into
                    // an attached debugger and is otherwise ignored.
                    Move(IndexOf(list), lists.IndexOf(list));
                }
                catch (Exception)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
            }

            foreach (var group in this)
            {
                // Each group's item sort is queued on the dispatcher and finishes after this
                // method returns.
                group.Sort(asc);
            }
        }
    }
}
