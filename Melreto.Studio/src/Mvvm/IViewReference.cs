namespace Melreto.Studio.Mvvm;

/// <summary>
/// Represents a reference to a View.
/// </summary>
public interface IViewReference
{
    /// <summary>
    /// Gets a value indicating whether this instance has a reference.
    /// </summary>
    bool HasReference { get; }

    /// <summary>
    /// Gets the current view.
    /// </summary>
    TView GetView<TView>() where TView : class;

    /// <summary>
    /// Tries to get the current view, will be <c>null</c> if not available.
    /// </summary>
    bool TryGetView<TView>(out TView? view) where TView : class;
}
