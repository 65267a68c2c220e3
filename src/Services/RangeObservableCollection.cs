/*
 * Adds a bulk replace to ObservableCollection: the inner list is refilled without per-item events,
 * then one Reset and the Count and indexer notifications are raised.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ObnoTra.Services;

public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Replaces the contents with a single Reset notification.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a collection-changed handler is still running, before the list is touched.
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
