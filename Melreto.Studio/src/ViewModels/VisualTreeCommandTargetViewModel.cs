/*
 * Holds the state for one command target: a fixed kind, title and detail, an editable command name
 * and raw parameter, a selection flag, and a list of command options with a status text. The
 * options' IsSelected flags mirror CommandName, matched case-insensitively, and are recomputed
 * whenever the name or the option list changes. SetCommandOptions replaces the list and re-raises
 * the computed HasCommandOptions and DetailSummary, which have no setters of their own. Reset
 * restores defaults through the same setters and clears the options.
 */
using System.Collections.ObjectModel;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

/// <summary>
/// Represents one executable target in the Visual Tree command dock.
/// </summary>
internal sealed class VisualTreeCommandTargetViewModel : BaseViewModel
{
    private string commandName;
    private bool isSelected;
    private string parameterRaw = string.Empty;
    private string commandOptionsStatus = string.Empty;

    public ObservableCollection<VisualTreeCommandOptionViewModel> CommandOptions { get; } = new ReplaceRangeObservableCollection<VisualTreeCommandOptionViewModel>();

    public VisualTreeCommandTargetViewModel(
        VisualTreeCommandTargetKind kind,
        string title,
        string detail,
        string commandName)
    {
        Kind = kind;
        Title = title;
        Detail = detail;
        // Assigned to the field directly, so no notification or option marking runs;
        // CommandOptions is still empty at this point.
        this.commandName = commandName;
    }

    public VisualTreeCommandTargetKind Kind { get; }
    
    public string Title { get; }
    
    public string Detail { get; }

    public bool HasCommandOptions => CommandOptions.Count > 0;

    public string CommandOptionsStatus
    {
        get => commandOptionsStatus;
        private set
        {
            if (string.Equals(commandOptionsStatus, value, StringComparison.Ordinal))
            {
                return;
            }

            SetProperty(ref commandOptionsStatus, value ?? string.Empty);
        }
    }

    public string CommandName
    {
        get => commandName;
        set
        {
            if (string.Equals(commandName, value, StringComparison.Ordinal))
            {
                return;
            }

            // Null becomes an empty string; option marking and DetailSummary refresh only when
            // SetProperty returns true.
            if (!SetProperty(ref commandName, value ?? string.Empty))
            {
                return;
            }

            ApplySelectedCommandOptionState();
            OnPropertyChanged(nameof(DetailSummary));
        }
    }

    public string ParameterRaw
    {
        get => parameterRaw;
        set
        {
            if (string.Equals(parameterRaw, value, StringComparison.Ordinal))
            {
                return;
            }

            SetProperty(ref parameterRaw, value ?? string.Empty);
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            SetProperty(ref isSelected, value);
        }
    }

    public string DetailSummary =>
        string.IsNullOrWhiteSpace(CommandName)
            ? Detail
            : $"{Detail} · {CommandName}";

    public bool HasCommandOption(string commandOptionName)
    {
        // The match is case-insensitive, so "tap" finds an option named "Tap"; the result is false
        // while no options are loaded.
        return CommandOptions.Any(option => string.Equals(option.CommandName, commandOptionName, StringComparison.OrdinalIgnoreCase));
    }

    public void SetCommandOptions(IReadOnlyList<VisualTreeCommandOptionViewModel> commandOptions, string status)
    {
        // The new options must be in place before ApplySelectedCommandOptionState marks the one
        // matching CommandName; HasCommandOptions is computed from Count, so it needs this
        // explicit notification.
        ObservableCollectionSync.Replace(CommandOptions, commandOptions);
        CommandOptionsStatus = status;
        ApplySelectedCommandOptionState();
        OnPropertyChanged(nameof(HasCommandOptions));
        OnPropertyChanged(nameof(DetailSummary));
    }

    public void Reset(string defaultCommandName, string status)
    {
        CommandName = defaultCommandName;
        ParameterRaw = string.Empty;
        IsSelected = false;
        // CommandName is set first and marks against the old options; the empty option list then
        // replaces them and the status is applied.
        SetCommandOptions([], status);
    }

    private void ApplySelectedCommandOptionState()
    {
        foreach (var option in CommandOptions)
        {
            option.IsSelected = string.Equals(option.CommandName, CommandName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
