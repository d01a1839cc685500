namespace Melreto.Studio.Mvvm;

/// <summary>
/// Represents an object that subscribes to lifecycle events for a specific view.
/// </summary>
public interface IViewAware
{
    /// <summary>
    /// Gets or sets a view reference for this instance.
    /// </summary>
    IViewReference View { get; set; }
}
