/*
 * Builds the Studio's view models by hand, resolving each constructor dependency from the static
 * Resolver at the moment a factory runs. Each Create method returns a new instance.
 * CreateWorkspaceViewModel calls the other factories so the workspace gets its own child view
 * models. FactoryMethods gathers the factories into a Type-keyed table of Func<object> delegates.
 * The delegates are stored, not invoked, so no resolution happens until a factory is called.
 */
using System;
using System.Collections.Generic;
using Melreto.Host;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;
using Melreto.Studio.Features.Tools;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Mvvm;

internal static class StudioViewModelBuilder
{
    /// <summary>
    /// Builds a new AppsViewModel on every call, and the Resolver lookups run each time. Whether
    /// the services are shared between instances depends on how they are registered.
    /// </summary>
    public static AppsViewModel CreateAppsViewModel()
    {
        return new(
            Resolver.Resolve<IApplicationPaths>(),
            Resolver.Resolve<IKnownAppsDataSource>(),
            Resolver.Resolve<ISessionDataSource>(),
            Resolver.Resolve<global::IPairingConfigService>(),
            Resolver.Resolve<global::IPairingConfigCache>(),
            Resolver.Resolve<IStudioPickerService>(),
            Resolver.Resolve<global::IHostIdentityStore>(),
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<ISharedSessionCloudService>());
    }

    public static DashboardViewModel CreateDashboardViewModel()
    {
        return new(
            Resolver.Resolve<ISessionDataSource>(),
            Resolver.Resolve<IKnownAppsDataSource>(),
            Resolver.Resolve<IStudioPickerService>(),
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<ISharedSessionCloudService>());
    }

    public static McpViewModel CreateMcpViewModel()
    {
        return new(
            Resolver.Resolve<HostRuntime>(),
            Resolver.Resolve<IKnownAppsDataSource>(),
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<IStudioPickerService>());
    }

    public static ToolsViewModel CreateToolsViewModel()
    {
        // Unlike the other dependencies, ToolProviderRepository is constructed directly, so each
        // ToolsViewModel gets its own repository.
        return new(
            Resolver.Resolve<HostRuntime>(),
            Resolver.Resolve<IKnownAppsDataSource>(),
            Resolver.Resolve<IStudioPickerService>(),
            new ToolProviderRepository());
    }

    public static SettingsViewModel CreateSettingsViewModel()
    {
        return new(
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<IMutableThemingService>(),
            Resolver.Resolve<global::IHostIdentityStore>(),
            Resolver.Resolve<HostRuntime>(),
            Resolver.Resolve<IApplicationLoggerFactory>(),
            Resolver.Resolve<IStudioUpdaterService>());
    }

    /// <summary>
    /// This view model is not part of the workspace built below and is created on its own.
    /// </summary>
    public static AppInstallInfoViewModel CreateAppInstallInfoViewModel()
    {
        return new(Resolver.Resolve<IAppInstallInfoService>());
    }

    public static LeadCaptureViewModel CreateLeadCaptureViewModel()
    {
        return new(Resolver.Resolve<IStudioLeadCaptureService>());
    }

    public static FeedbackViewModel CreateFeedbackViewModel()
    {
        return new(
            Resolver.Resolve<IStudioFeedbackService>(),
            Resolver.Resolve<IStudioLeadCaptureService>());
    }

    public static WorkspaceViewModel CreateWorkspaceViewModel()
    {
        // Each child comes from a fresh factory call. These instances are therefore separate from
        // any created for the same types through FactoryMethods.
        return new(
            CreateAppsViewModel(),
            CreateDashboardViewModel(),
            CreateToolsViewModel(),
            CreateMcpViewModel(),
            CreateSettingsViewModel(),
            CreateLeadCaptureViewModel(),
            CreateFeedbackViewModel(),
            Resolver.Resolve<HostRuntime>(),
            Resolver.Resolve<IUserPreferences>(),
            Resolver.Resolve<ISessionDataSource>());
    }

    /// <summary>
    /// Filled once when the class's static members initialize. Each chained
    /// RegisterViewModelBuilder call receives a method group, which becomes a delegate without
    /// running the factory.
    /// </summary>
    public static IReadOnlyDictionary<Type, Func<object>> FactoryMethods { get; } = new Dictionary<Type, Func<object>>()
        .RegisterViewModelBuilder(CreateAppsViewModel)
        .RegisterViewModelBuilder(CreateDashboardViewModel)
        .RegisterViewModelBuilder(CreateToolsViewModel)
        .RegisterViewModelBuilder(CreateMcpViewModel)
        .RegisterViewModelBuilder(CreateSettingsViewModel)
        .RegisterViewModelBuilder(CreateAppInstallInfoViewModel)
        .RegisterViewModelBuilder(CreateLeadCaptureViewModel)
        .RegisterViewModelBuilder(CreateFeedbackViewModel)
        .RegisterViewModelBuilder(CreateWorkspaceViewModel);
}
