/*
 * Builds singleton parts on demand for the rest of the program. The first lookup runs Compose once
 * under the lock: the subclass first adds explicit registrations through a Registrar, then every
 * loadable, non-abstract class in the listed assemblies that carries ExportAttribute is mapped,
 * for each of its contracts and for itself, to one shared lazy instance. A lookup returns the
 * first registration for its contract and creates it on first access. CreateExport fills
 * constructor parameters by calling back into TryGetExportedValue, so parts can depend on other
 * parts.
 */
using System.Reflection;

namespace Melreto.Infrastructure.IOC;

/// <summary>
/// Composes singletons from explicit registrations and from the classes that the scanned
/// assemblies mark with <see cref="ExportAttribute"/>. Explicit registrations win over scanned
/// exports of the same contract. Every part is created once, on first request.
/// </summary>
public abstract class AssemblyCompositionExportResolver
{
    /// <summary>
    /// Maps each contract type to its registrations in the order they were added; index 0 is the
    /// one a resolve returns. A scanned contract only ever holds one entry, while explicit
    /// registrations may append several.
    /// </summary>
    private readonly Dictionary<Type, List<Lazy<object>>> parts = new();
    private readonly Lock gate = new();
    /// <summary>
    /// Set before any registration or scanning runs, so Compose does its work at most once; if that
    /// work throws, later calls do not retry and see only what was added before the failure.
    /// </summary>
    private bool composed;

    public abstract IReadOnlyList<Assembly> Assemblies { get; }

    protected abstract void RegisterExternalParts(IExternalPartRegistrar registrar);

    /// <summary>
    /// A contract with no registration throws here instead of returning null.
    /// </summary>
    public T GetExportedValue<T>() where T : class
        => (T)(TryGetExportedValue(typeof(T))
            ?? throw new InvalidOperationException($"No export is registered for '{typeof(T).FullName}'."));

    public object? TryGetExportedValue(Type contractType)
    {
        ArgumentNullException.ThrowIfNull(contractType);
        Compose();
        List<Lazy<object>>? registrations;
        lock (gate)
        {
            parts.TryGetValue(contractType, out registrations);
        }

        // Value is read outside the lock because creating a part resolves each of its constructor
        // parameters through this same method; the Lazy builds the part only once, even when
        // threads race on its first read.
        return registrations?[0].Value;
    }

    internal void Compose()
    {
        lock (gate)
        {
            if (composed)
            {
                return;
            }

            composed = true;
            // Explicit registrations go in before the scan, so the scan's ContainsKey check leaves
            // them in front of any scanned export of the same contract.
            RegisterExternalParts(new Registrar(this));
            foreach (Type type in Assemblies.Distinct().SelectMany(GetLoadableTypes))
            {
                // Only attributes declared on the class itself count, so a subclass of an exported
                // class is not exported unless it carries its own attribute.
                var exports = type.GetCustomAttributes<ExportAttribute>(inherit: false).ToArray();
                if (exports.Length == 0 || type.IsAbstract)
                {
                    continue;
                }

                // One Lazy serves every contract of the class, so all of them resolve to the same
                // instance, which is built on its first request.
                var instance = new Lazy<object>(() => CreateExport(type), LazyThreadSafetyMode.ExecutionAndPublication);
                // Each attribute's contract, or the class when none is given, plus the class
                // itself, with duplicates removed; for example, [Export(typeof(IFoo))] and
                // [Export] on Foo map both IFoo and Foo to one instance.
                foreach (Type contract in exports.Select(export => export.ContractType ?? type).Append(type).Distinct())
                {
                    // An explicit registration of the same contract is kept in front.
                    if (!parts.ContainsKey(contract))
                    {
                        // Only the first class found for a contract, in assembly and type order,
                        // is kept.
                        parts[contract] = [instance];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends to the contract's list and creates the list on first use; it is only reached from
    /// the Registrar during Compose, which holds the lock.
    /// </summary>
    private void Add(Type contract, Lazy<object> part)
    {
        if (!parts.TryGetValue(contract, out var registrations))
        {
            parts[contract] = registrations = [];
        }

        registrations.Add(part);
    }

    /// <summary>
    /// Uses the public constructor with the most parameters that can all be resolved.
    /// </summary>
    private object CreateExport(Type type)
    {
        // Public constructors are tried from the most parameters down, and the first one whose
        // parameters can all be filled wins.
        foreach (ConstructorInfo constructor in type.GetConstructors().OrderByDescending(ctor => ctor.GetParameters().Length))
        {
            var parameters = constructor.GetParameters();
            var arguments = new object?[parameters.Length];
            bool resolved = true;
            for (int index = 0; index < parameters.Length && resolved; index++)
            {
                arguments[index] = TryGetExportedValue(parameters[index].ParameterType);
                if (arguments[index] is null)
                {
                    // A parameter with no export falls back to its default value if it has one;
                    // otherwise the constructor is given up. For example, ctor(IA a, ILog? log =
                    // null) with only IA exported is called as (a, null).
                    resolved = parameters[index].HasDefaultValue;
                    arguments[index] = parameters[index].HasDefaultValue ? parameters[index].DefaultValue : null;
                }
            }

            if (resolved)
            {
                return constructor.Invoke(arguments);
            }
        }

        // This is also reached when the type has no public constructor at all.
        throw new InvalidOperationException($"No constructor of exported type '{type.FullName}' can be satisfied from the registered exports.");
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries, and OfType drops them so the
            // rest of the assembly is still scanned.
            return ex.Types.OfType<Type>();
        }
    }

    private sealed class Registrar(AssemblyCompositionExportResolver owner) : IExternalPartRegistrar
    {
        public void RegisterSingleton<T>(T instance) where T : class
        {
            ArgumentNullException.ThrowIfNull(instance);
            // Registers under the generic argument T, not the instance's runtime type, and the
            // Lazy simply hands back the given instance.
            owner.Add(typeof(T), new Lazy<object>(instance));
        }

        public void RegisterSingleton<T>(Func<T> factory) where T : class
        {
            ArgumentNullException.ThrowIfNull(factory);
            // The factory runs on the first resolve of T and only once.
            owner.Add(typeof(T), new Lazy<object>(() => factory(), LazyThreadSafetyMode.ExecutionAndPublication));
        }
    }
}
