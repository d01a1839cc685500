/*
 * Converts type names between view and view model forms by trimming or adding fixed suffixes.
 * Suffix checks ignore case, but the trimmed text keeps its original casing.
 */
using System;

namespace Melreto.Studio.Mvvm
{
    public static class MvvmMapperHelpers
    {
        const string ViewSuffix = "View";
        const string PageSuffix = "Page";
        const string ViewModelSuffix = "ViewModel";

        public static string ToViewTypeName(string viewModelTypeName)
        {
            if (viewModelTypeName.EndsWith(ViewModelSuffix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "WorkspaceViewModel" loses its last nine characters and becomes
                // "Workspace"; a name without the suffix is returned unchanged.
                return viewModelTypeName[..^ViewModelSuffix.Length];
            }

            return viewModelTypeName;
        }

        public static string ToViewModelTypeName(string viewTypeName)
        {
            // "View" is checked before "Page", so only one suffix is removed. For example, "Foo"
            // becomes "FooViewModel", and "AppInstallInfoPage" becomes "AppInstallInfoViewModel".
            if (viewTypeName.EndsWith(ViewSuffix, StringComparison.OrdinalIgnoreCase))
            {
                viewTypeName = viewTypeName[..^ViewSuffix.Length];
            }
            else if (viewTypeName.EndsWith(PageSuffix, StringComparison.OrdinalIgnoreCase))
            {
                viewTypeName = viewTypeName[..^PageSuffix.Length];
            }

            return viewTypeName + ViewModelSuffix;
        }
    }
}
