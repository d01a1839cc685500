/*
 * Checks the static Resolver against a composition resolver that scans only this test assembly and
 * takes its registrations from a callback. ScannedExport is the one exported type the scan finds,
 * and its constructor needs IApplicationPaths, so resolving it shows parts injected from
 * registrations.
 */
using System.Reflection;
using Melreto.Infrastructure;
using Melreto.Infrastructure.IOC;

namespace Melreto.Tests.Infrastructure;

public interface IScannedExport
{
    IApplicationPaths Paths { get; }
}

[Export(typeof(IScannedExport))]
public sealed class ScannedExport(IApplicationPaths paths) : IScannedExport
{
    public IApplicationPaths Paths { get; } = paths;
}

/// <summary>
/// Resolver is static and each test re-initialises it, so the class joins a shared collection,
/// whose tests xUnit runs one after another.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class ResolverTests
{
    private sealed class TestExportResolver(Action<IExternalPartRegistrar> register) : AssemblyCompositionExportResolver
    {
        public override IReadOnlyList<Assembly> Assemblies => [typeof(ResolverTests).Assembly];

        protected override void RegisterExternalParts(IExternalPartRegistrar registrar) => register(registrar);
    }

    [Fact]
    public void Resolves_registered_singletons_lazy_factories_and_scanned_exports()
    {
        var paths = new ApplicationPaths("/data", "/logs", "/tmp");
        int factoryCalls = 0;
        Resolver.Initialise(new TestExportResolver(registrar =>
        {
            registrar.RegisterSingleton<IApplicationPaths>(paths);
            // The factory form is lazy: it must not run before the first resolve and then runs
            // only once, and the later OrdinalIgnoreCase registration for the same type is
            // expected to lose to it.
            registrar.RegisterSingleton<IComparer<string>>(() => { factoryCalls++; return StringComparer.Ordinal; });
            registrar.RegisterSingleton<IComparer<string>>(StringComparer.OrdinalIgnoreCase);
        }));

        Assert.Same(paths, Resolver.Resolve<IApplicationPaths>());
        Assert.Equal(0, factoryCalls);
        Assert.Same(StringComparer.Ordinal, Resolver.Resolve<IComparer<string>>());
        Assert.Same(StringComparer.Ordinal, Resolver.Resolve<IComparer<string>>());
        Assert.Equal(1, factoryCalls);

        var export = Resolver.Resolve<IScannedExport>();
        Assert.Same(paths, export.Paths);
        // The interface and the concrete class resolve to one shared instance.
        Assert.Same(export, Resolver.Resolve<ScannedExport>());
    }

    [Fact]
    public void Unregistered_types_fail_clearly_and_service_lookups_get_null()
    {
        Resolver.Initialise(new TestExportResolver(_ => { }));

        var error = Assert.Throws<InvalidOperationException>(() => Resolver.Resolve<IFormatProvider>());
        Assert.Contains(typeof(IFormatProvider).FullName!, error.Message);
        // The generic overload throws with the type's full name, while the Type overload returns
        // null for the same missing type.
        Assert.Null(Resolver.Resolve(typeof(IFormatProvider)));
        // The scanned export needs IApplicationPaths, which nothing registers here.
        Assert.Throws<InvalidOperationException>(() => Resolver.Resolve<IScannedExport>());
    }
}
