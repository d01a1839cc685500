using System.Collections.Generic;
using System.ComponentModel;

namespace Melreto.Studio.Mvvm;

/// <summary>
/// Represents a View Model.
/// </summary>
public interface IViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Receive parameters from route/navigation bag.
    /// Arguments are the string route/query arguments, while <paramref name="parameter"/> is the
    /// typed navigation payload supplied directly to the navigation service.
    /// </summary>
    void ReceiveParameters(IReadOnlyDictionary<string, string> parameters, object? parameter = null);
}
