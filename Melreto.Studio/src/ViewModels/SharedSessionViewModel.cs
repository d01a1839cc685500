using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// One session shared to a cloud team, as listed in the team-session sidebar.
/// </summary>
internal sealed class SharedSessionViewModel : BaseViewModel
{
    private bool isSelected;
    private bool canManage;
    private bool isUploading;

    public SharedSessionViewModel(SharedSessionSummary summary)
    {
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        AppDisplayName = SharedSessionText.FirstNonEmpty(summary.AppName, summary.AppId);
    }

    public SharedSessionSummary Summary { get; private set; }

    public Guid Id => Summary.Id;

    public string Title => Summary.Title;

    public bool IsArchived => Summary.IsArchived;

    /// <summary>
    /// When the capture started, or the upload time when the capture start is unknown.
    /// </summary>
    public DateTimeOffset GroupedAt => Summary.CapturedStartAt ?? Summary.UploadedAt;

    public DateOnly GroupLocalDate => DateOnly.FromDateTime(GroupedAt.LocalDateTime);

    public string GroupHeader => GroupedAt.ToLocalTime().ToString("dddd, d MMMM yyyy");

    public string AppDisplayName { get; private set; }

    public string AppIconGlyph { get; private set; } = "\uE1E0";

    public string? AppIconImagePath { get; private set; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public bool CanManage
    {
        get => canManage;
        set => SetProperty(ref canManage, value);
    }

    public bool IsUploading => isUploading;

    public void SetUploading(bool value)
    {
        if (isUploading != value)
        {
            isUploading = value;
            OnPropertyChanged(nameof(IsUploading));
        }
    }

    /// <summary>
    /// Shows the local app's name and icon when the app is known here; null falls back to the
    /// summary's app name.
    /// </summary>
    public void SetAppPresentation(KnownAppDefinition? app)
    {
        AppDisplayName = SharedSessionText.FirstNonEmpty(app?.Name, Summary.AppName, Summary.AppId);
        AppIconGlyph = string.IsNullOrWhiteSpace(app?.IconGlyph) ? "\uE1E0" : app.IconGlyph;
        AppIconImagePath = string.IsNullOrWhiteSpace(app?.IconImagePath) ? null : app.IconImagePath;
        OnPropertyChanged(nameof(AppDisplayName));
        OnPropertyChanged(nameof(AppIconGlyph));
        OnPropertyChanged(nameof(AppIconImagePath));
    }

    public void UpdateSummary(SharedSessionSummary summary)
    {
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        OnPropertyChanged(string.Empty);
    }
}
