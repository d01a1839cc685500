/*
 * Reads an install-info snapshot from the injected service and reshapes it for display. Refresh
 * copies each section and its label/value items into view-model records and builds a one-line
 * summary from three known entries. The last snapshot is kept, so BuildClipboardText passes that
 * same data back to the service for formatting. Before the first Refresh or Load, the kept
 * snapshot is the empty one. Load overrides the base view-model hook and simply delegates to
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Services;

namespace Melreto.Studio.ViewModels
{
    internal sealed class AppInstallInfoViewModel : BaseViewModel
    {
        private readonly IAppInstallInfoService appInstallInfoService;
        private AppInstallInfoSnapshot snapshot = AppInstallInfoSnapshot.Empty;
        private IReadOnlyList<AppInstallInfoSectionViewModel> sections = Array.Empty<AppInstallInfoSectionViewModel>();
        private string summary = string.Empty;

        public AppInstallInfoViewModel(IAppInstallInfoService appInstallInfoService)
        {
            this.appInstallInfoService = appInstallInfoService ?? throw new ArgumentNullException(nameof(appInstallInfoService));
        }

        public IReadOnlyList<AppInstallInfoSectionViewModel> Sections
        {
            get => sections;
            private set
            {
                // Lists are compared by reference. Refresh always builds a new array, so every
                // refresh raises a change.
                if (Equals(sections, value))
                {
                    return;
                }

                sections = value;
                OnPropertyChanged(nameof(Sections));
            }
        }

        public string Summary
        {
            get => summary;
            private set
            {
                if (string.Equals(summary, value, StringComparison.Ordinal))
                {
                    return;
                }

                summary = value;
                OnPropertyChanged(nameof(Summary));
            }
        }

        public void Refresh()
        {
            snapshot = appInstallInfoService.GetSnapshot();
            // Both levels are materialized with ToArray, so the bound list stays fixed until the
            // next Refresh.
            Sections = snapshot.Sections
                .Select(section => new AppInstallInfoSectionViewModel(
                    section.Title,
                    section.Items
                        .Select(item => new AppInstallInfoItemViewModel(item.Label, item.Value))
                        .ToArray()))
                .ToArray();
            Summary = BuildSummary(snapshot);
        }

        public string BuildClipboardText()
        {
            return appInstallInfoService.BuildClipboardText(snapshot);
        }

        protected override void Load()
        {
            Refresh();
        }

        private static string BuildSummary(AppInstallInfoSnapshot snapshot)
        {
            var architecture = FindValue(snapshot, "Runtime", "Process architecture");
            var version = FindValue(snapshot, "Application", "Version");
            var build = FindValue(snapshot, "Application", "Build");
            // For example, version 1.2, build abc and architecture X64 give "Studio v1.2 (abc)
            // running X64.".
            return $"Studio v{version} ({build}) running {architecture}.";
        }

        private static string FindValue(AppInstallInfoSnapshot snapshot, string sectionTitle, string label)
        {
            // Title and label must match exactly by ordinal, case-sensitive comparison, and the
            // first hit wins. A missing section or item yields "Unavailable".
            var section = snapshot.Sections.FirstOrDefault(candidate => string.Equals(candidate.Title, sectionTitle, StringComparison.Ordinal));
            return section?.Items.FirstOrDefault(item => string.Equals(item.Label, label, StringComparison.Ordinal))?.Value
                ?? "Unavailable";
        }
    }

    internal sealed record AppInstallInfoSectionViewModel(string Title, IReadOnlyList<AppInstallInfoItemViewModel> Items);

    internal sealed record AppInstallInfoItemViewModel(string Label, string Value);
}
