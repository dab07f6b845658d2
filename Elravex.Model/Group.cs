/*
 * Holds the items of one keyed group and re-sorts them by each item's group key with the culture's
 * string comparison. Sort is queued on the UI dispatcher, so the new order appears only after the
 * call returns; it clears the collection and re-adds every item.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Elravex.Model
{
    public class Group<T> : ObservableCollection<T>
    {
        private readonly CultureInfo _cultureInfo;

        public string Key { get; set; }

        public bool HasItems
        {
            get { return Count > 0; }
        }

        public Group(CultureInfo cultureInfo, string key)
        {
            _cultureInfo = cultureInfo;
            Key = key;
        }

        public void Sort(bool asc)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    var lista = this.ToList();
                    // Every item must implement IGroupKeyProvider or this cast throws inside the
                    // dispatched action.
                    lista.Sort((v1, v2) => _cultureInfo.CompareInfo.Compare(((IGroupKeyProvider)v1).GetGroupKey(), ((IGroupKeyProvider)v2).GetGroupKey()));

                    Clear();

                    if (!asc) lista.Reverse();

                    foreach (var t in lista)
                    {
                        Add(t);
                    }
                });
        }
    }
}
