namespace Melreto.Infrastructure.IOC;

/// <summary>
/// The process-wide entry point to the composed exports.
/// </summary>
public static class Resolver
{
    private static AssemblyCompositionExportResolver? current;

    public static void Initialise(AssemblyCompositionExportResolver exportResolver)
    {
        ArgumentNullException.ThrowIfNull(exportResolver);
        exportResolver.Compose();
        current = exportResolver;
    }

    public static T Resolve<T>() where T : class
        => Current.GetExportedValue<T>();

    /// <summary>
    /// Returns null for a type that nothing exports, as <see cref="IServiceProvider"/> callers expect.
    /// </summary>
    public static object? Resolve(Type type)
        => Current.TryGetExportedValue(type);

    private static AssemblyCompositionExportResolver Current
        => current ?? throw new InvalidOperationException("The resolver has not been initialised.");
}
