/*
 * Declares the analytics contract: it captures named events tagged with a source, records page
 * views, sets or resets the identity, exposes an enabled flag and flushes asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melreto.Studio.Analytics;

internal interface IStudioAnalyticsService
{
    bool IsEnabled { get; }

    void Capture(
        string sourceTag,
        string eventName,
        IReadOnlyDictionary<string, object>? properties = null);

    /// <summary>
    /// Its properties parameter has no default. A call with two arguments therefore binds to the
    /// dictionary overload, and a bare null literal as the third argument matches both overloads
    /// and does not compile.
    /// </summary>
    void Capture(
        string sourceTag,
        string eventName,
        IReadOnlyList<AnalyticsProperty>? properties);

    void CapturePageView(
        string sourceTag,
        string pageName,
        string path,
        IReadOnlyDictionary<string, object>? properties = null);

    void Identify(
        string distinctId,
        IReadOnlyDictionary<string, object>? properties = null);

    void Reset();

    Task FlushAsync();
}
