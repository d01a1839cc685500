using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// One choice of the cloud AI kind selector; Value is the kind key, for example "analysis".
/// </summary>
internal sealed class SessionAiOptionViewModel(string value, string displayText) : BaseViewModel
{
    private bool isAvailable;

    public string Value { get; } = value;

    public string DisplayText { get; } = displayText;

    public bool IsAvailable
    {
        get => isAvailable;
        set => SetProperty(ref isAvailable, value);
    }
}
