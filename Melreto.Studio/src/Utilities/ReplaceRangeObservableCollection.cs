/*
 * An ObservableCollection that swaps in a whole new set of items with one Reset notification
 * instead of an event per item. ObservableCollectionSync.Replace finds it through
 * IReplaceRangeCollection.
 */
namespace Melreto.Studio.Utilities;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

internal sealed class ReplaceRangeObservableCollection<T> : ObservableCollection<T>, IReplaceRangeCollection<T>
{
  public ReplaceRangeObservableCollection()
  {
  }

  public ReplaceRangeObservableCollection(IEnumerable<T> items)
    : base(items ?? throw new ArgumentNullException(nameof(items)))
  {
  }

  public void ReplaceRange(IEnumerable<T> items)
  {
    ArgumentNullException.ThrowIfNull(items);

    // The input is copied first, so enumerating it cannot observe the collection being cleared,
    // for example when the items come from this collection.
    var snapshot = items.ToArray();
    // Throws if a CollectionChanged handler is modifying the collection, and does so before
    // anything is cleared.
    CheckReentrancy();
    Items.Clear();

    foreach (var item in snapshot)
    {
      Items.Add(item);
    }

    // Writing through Items bypasses the base notifications, so Count, the indexer and a Reset are
    // raised here by hand.
    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
    OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }
}
