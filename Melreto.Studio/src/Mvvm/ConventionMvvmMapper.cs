/*
 * Maps between view and view model types by naming convention, searching only the assembly of the
 * type being mapped. Types are matched by simple name with ordinal comparison, so namespaces are
 * ignored and the first match in GetTypes order wins. A Priority of 0 places it after
 * higher-priority mappers when MvvmFactory tries them in turn.
 */
using System;
using System.Linq;

namespace Melreto.Studio.Mvvm
{
    public sealed class ConventionMvvmMapper : IMvvmMapper
    {
        public int Priority => 0;

        public Type MapToViewModel(Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewType, nameof(viewType));

            // For example, "WorkspacePage" becomes "WorkspaceViewModel" and "SettingsPanelView"
            // becomes "SettingsPanelViewModel"; a null result lets the factory try the next
            // mapper.
            var expectedName = MvvmMapperHelpers.ToViewModelTypeName(viewType.Name);
            return viewType.Assembly
                           .GetTypes()
                           .FirstOrDefault(type => type.Name.Equals(expectedName, StringComparison.Ordinal));
        }

        public Type MapToView(Type viewModelType)
        {
            ArgumentNullException.ThrowIfNull(viewModelType, nameof(viewModelType));

            // For example, "WorkspaceViewModel" becomes "Workspace", and the search accepts a type
            // named Workspace, WorkspacePage or WorkspaceView, whichever GetTypes yields first.
            var expectedName = MvvmMapperHelpers.ToViewTypeName(viewModelType.Name);
            return viewModelType.Assembly
                                .GetTypes()
                                .FirstOrDefault(type =>
                                    type.Name.Equals(expectedName, StringComparison.Ordinal) ||
                                    type.Name.Equals(expectedName + "Page", StringComparison.Ordinal) ||
                                    type.Name.Equals(expectedName + "View", StringComparison.Ordinal));
        }
    }
}
