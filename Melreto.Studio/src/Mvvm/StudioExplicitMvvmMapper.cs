/*
 * Holds the application's fixed view and view model pairs at the highest mapper priority, so they
 * override the naming convention. Two kinds of entry exist. Associations map both ways. Bindings
 * map only from view to view model, which lets several panel views share WorkspaceViewModel while
 * MapToView for WorkspaceViewModel still returns WorkspacePage. All entries are added in the
 * constructor and never change afterward.
 */
using Melreto.Studio.Pages;
using Melreto.Studio.Mvvm;
using Melreto.Studio.Pages.WorkspacePanels;
using Melreto.Studio.ViewModels;
using System;

namespace Melreto.Studio.Mvvm
{
    internal sealed class StudioExplicitMvvmMapper : IMvvmMapper
    {
        readonly System.Collections.Generic.Dictionary<Type, Type> viewToViewModel = [];
        readonly System.Collections.Generic.Dictionary<Type, Type> viewModelToView = [];

        public StudioExplicitMvvmMapper()
        {
            RegisterAssociation<WorkspacePage, WorkspaceViewModel>();
            RegisterAssociation<AppInstallInfoPage, AppInstallInfoViewModel>();

            // Because this entry is one-way, MapToView for McpViewModel finds nothing here and
            // falls through to lower-priority mappers.
            RegisterViewModelBinding<McpAuditLogPage, McpViewModel>();
            // Panel views are bound one-way; adding reverse entries for them would overwrite the
            // WorkspaceViewModel to WorkspacePage mapping with whichever panel was registered
            // last.
            RegisterViewModelBinding<AppsPanelView, WorkspaceViewModel>();
            RegisterViewModelBinding<DashboardPanelView, WorkspaceViewModel>();
            RegisterViewModelBinding<ToolsPanelView, WorkspaceViewModel>();
            RegisterViewModelBinding<ProfilePanelView, WorkspaceViewModel>();
            RegisterViewModelBinding<SettingsPanelView, WorkspaceViewModel>();
        }

        public int Priority => int.MaxValue;

        public Type MapToViewModel(Type viewType)
        {
            ArgumentNullException.ThrowIfNull(viewType, nameof(viewType));

            return viewToViewModel.TryGetValue(viewType, out var explicitViewModelType)
                ? explicitViewModelType
                : null;
        }

        public Type MapToView(Type viewModelType)
        {
            ArgumentNullException.ThrowIfNull(viewModelType, nameof(viewModelType));

            return viewModelToView.TryGetValue(viewModelType, out var viewType)
                ? viewType
                : null;
        }

        void RegisterAssociation<TView, TViewModel>()
            where TView : class
            where TViewModel : IViewModel
        {
            viewToViewModel[typeof(TView)] = typeof(TViewModel);
            viewModelToView[typeof(TViewModel)] = typeof(TView);
        }

        void RegisterViewModelBinding<TView, TViewModel>()
            where TView : class
            where TViewModel : IViewModel
        {
            viewToViewModel[typeof(TView)] = typeof(TViewModel);
        }
    }
}
