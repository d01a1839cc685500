namespace Melreto.Infrastructure.IOC;

/// <summary>
/// Registers parts that the assembly scan cannot build. A contract may be registered more than
/// once; a single resolve then returns the first registration.
/// </summary>
public interface IExternalPartRegistrar
{
    void RegisterSingleton<T>(T instance) where T : class;

    void RegisterSingleton<T>(Func<T> factory) where T : class;
}
