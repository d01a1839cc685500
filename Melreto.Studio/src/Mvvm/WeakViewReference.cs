namespace Melreto.Studio.Mvvm;

/// <summary>
/// Tracks a view without retaining one side of the view-binding relationship.
/// </summary>
public sealed class WeakViewReference : IViewReference
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WeakViewReference"/> class.
    /// </summary>
    /// <param name="view">The view instance.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="view"/> is <see langword="null"/>.</exception>
    public WeakViewReference(object view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Only a weak reference is held, so the view can be collected once nothing else keeps it
        // alive.
        reference = new WeakReference<object>(view);
    }

    /// <inheritdoc />
    public bool HasReference => reference.TryGetTarget(out _);

    /// <inheritdoc />
    public TView? GetView<TView>()
        where TView : class
    {
        // Returns null both when the view has been collected and when it is not a TView.
        return reference.TryGetTarget(out object? view)
            ? view as TView
            : null;
    }

    /// <inheritdoc />
    public bool TryGetView<TView>(out TView? view)
        where TView : class
    {
        view = GetView<TView>();
        return view is not null;
    }

    readonly WeakReference<object> reference;
}
