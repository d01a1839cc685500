/*
 * Declares one method, ReplaceRange, which takes a sequence of T.
 */
using System.Collections;

namespace Melreto.Studio.Utilities;

internal interface IReplaceRangeCollection<T>
{
    void ReplaceRange(IEnumerable<T> items);
}
