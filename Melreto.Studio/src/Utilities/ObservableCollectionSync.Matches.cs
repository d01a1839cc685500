namespace Melreto.Studio.Utilities;

internal static partial class ObservableCollectionSync
{
  /// <summary>
  /// True when both hold the same items in the same order, compared with itemsEqual or, without
  /// it, with the items' own Equals.
  /// </summary>
  public static bool Matches<T>(IReadOnlyList<T> collection, IReadOnlyList<T> items, Func<T, T, bool>? itemsEqual = null)
  {
    if (collection.Count != items.Count)
    {
      return false;
    }

    for (var index = 0; index < items.Count; index++)
    {
      if (!(itemsEqual?.Invoke(collection[index], items[index]) ?? EqualityComparer<T>.Default.Equals(collection[index], items[index])))
      {
        return false;
      }
    }

    return true;
  }
}
