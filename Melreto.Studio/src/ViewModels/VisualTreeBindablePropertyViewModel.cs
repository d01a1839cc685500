/*
 * Describes one named property entry as display data: its names, value type, set and binding
 * flags, a value snapshot and text summaries. Name, type and flag fields are fixed at creation
 * through init accessors, while ValueSnapshot, ValueSummary, SearchValue and IsSelected stay
 * settable. DetailSummary and SearchText are computed on each read from the other properties, so
 * every accessor that feeds them raises their change notifications along with its own. Each
 * accessor skips unchanged values, and strings are compared ordinally.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels;

internal sealed class VisualTreeBindablePropertyViewModel : BaseViewModel
{
    private bool isSelected;

    public required string Name
    {
        get;
        init
        {
            // The ordinal comparison skips notifications for an unchanged value; a required string
            // starts null, so the first non-null assignment always passes.
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            // Name is one of the SearchText terms, so that derived text is re-announced before
            // Name itself.
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(Name));
        }
    }

    public required string MemberName
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(MemberName));
        }
    }

    public required string DeclaringTypeName
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(DeclaringTypeName));
        }
    }

    public required string ValueTypeName
    {
        get;
        init
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            // ValueTypeName opens DetailSummary and is also a SearchText term, so both derived
            // texts are re-announced.
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(ValueTypeName));
        }
    }

    public bool IsSet
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(IsSet));
        }
    }

    public bool HasBinding
    {
        get;
        init
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasBinding));
        }
    }

    public JsonNode? ValueSnapshot
    {
        get;
        set
        {
            // ValueSnapshot feeds neither DetailSummary nor SearchText, so only its own
            // notification is raised.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(ValueSnapshot));
        }
    }

    public string ValueSummary
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(ValueSummary));
        }
    } = string.Empty;

    public string SearchValue
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SearchValue));
        }
    } = string.Empty;

    public string DetailSummary
    {
        get
        {
            // Example: ValueTypeName "Double", IsSet true, HasBinding false and ValueSummary "12"
            // give "Double · set · unbound · 12"; a blank or whitespace ValueSummary drops the
            // last segment.
            var summary = $"{ValueTypeName} · {(IsSet ? "set" : "default")} · {(HasBinding ? "bound" : "unbound")}";
            return string.IsNullOrWhiteSpace(ValueSummary)
                ? summary
                : $"{summary} · {ValueSummary}";
        }
    }

    public string SearchText
    {
        get
        {
            // Blank or whitespace terms are filtered out before joining with single spaces, so
            // empty fields add no doubled spaces; the words "set"/"default" and "bound"/"unbound"
            // are always present, so a search can match on the two flags.
            return string.Join(
                ' ',
                new[]
                {
                    Name,
                    MemberName,
                    DeclaringTypeName,
                    ValueTypeName,
                    IsSet ? "set" : "default",
                    HasBinding ? "bound" : "unbound",
                    ValueSummary,
                    SearchValue
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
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
}
