/*
 * Replaces a collection's contents with a new sequence. Replace uses one ReplaceRange call when
 * the collection supports it and otherwise clears and adds item by item. ReplaceIfChanged first
 * checks the collection against the items with Matches, using an optional equality delegate, and
 * leaves the collection untouched when they match.
 */
namespace Melreto.Studio.Utilities;

using System.Collections.ObjectModel;

internal static partial class ObservableCollectionSync
{
  public static void Replace<T>(ICollection<T> collection, IEnumerable<T> items)
  {
    ArgumentNullException.ThrowIfNull(collection);
    ArgumentNullException.ThrowIfNull(items);

    if (collection is IReplaceRangeCollection<T> replaceableCollection)
    {
      replaceableCollection.ReplaceRange(items);
      return;
    }

    // On this path an observable collection raises one notification for Clear and one for each
    // Add.
    collection.Clear();

    foreach (var item in items)
    {
      collection.Add(item);
    }
  }

  public static void ReplaceIfChanged<T>(ObservableCollection<T> collection, IReadOnlyList<T> items, Func<T, T, bool>? itemsEqual = null)
  {
    ArgumentNullException.ThrowIfNull(collection);
    ArgumentNullException.ThrowIfNull(items);

    if (Matches(collection, items, itemsEqual))
    {
      return;
    }

    Replace(collection, items);
  }
}
