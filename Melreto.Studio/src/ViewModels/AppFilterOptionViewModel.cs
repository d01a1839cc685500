/*
 * Represents one app filter entry, where the label and item count combine into a caption such as
 * "Mail (1,234)". Only IsSelected can change after construction, and it raises a notification only
 * when its value flips.
 */
using System;
using Melreto.Studio.Mvvm;

namespace Melreto.Studio.ViewModels
{
    internal sealed class AppFilterOptionViewModel : BaseViewModel
    {
        private readonly string appId;
        private readonly string label;
        private readonly int count;
        private bool isSelected;

        public string AppId
        {
            get => appId;
            init
            {
                // The comparison is ordinal, and an equal value leaves the field unchanged and
                // raises nothing.
                if (string.Equals(appId, value, StringComparison.Ordinal))
                {
                    return;
                }

                appId = value;
                OnPropertyChanged(nameof(AppId));
            }
        }

        public required string Label
        {
            get => label;
            init
            {
                if (string.Equals(label, value, StringComparison.Ordinal))
                {
                    return;
                }

                label = value;
                // Caption is built from Label, so its notification is raised together with
                // Label's.
                OnPropertyChanged(nameof(Caption));
                OnPropertyChanged(nameof(Label));
            }
        }

        public required int Count
        {
            get => count;
            init
            {
                if (count == value)
                {
                    return;
                }

                count = value;
                // Count feeds both CountText and Caption, so both derived properties are
                // announced.
                OnPropertyChanged(nameof(CountText));
                OnPropertyChanged(nameof(Caption));
                OnPropertyChanged(nameof(Count));
            }
        }

        /// <summary>
        /// N0 uses the current culture's group separator and no decimals, so 1234 gives "1,234"
        /// under en-US.
        /// </summary>
        public string CountText => Count.ToString("N0");

        public string Caption => Label + " (" + CountText + ")";

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
