/*
 * Exposes the static Resolver as an IServiceProvider, so MvvmFactory can fall back to it when
 * building views.
 */
using System;
using Melreto.Infrastructure.IOC;

namespace Melreto.Studio.Mvvm
{
    internal sealed class ResolverServiceProvider : IServiceProvider
    {
        public object GetService(Type serviceType)
        {
            ArgumentNullException.ThrowIfNull(serviceType, nameof(serviceType));
            return Resolver.Resolve(serviceType);
        }
    }
}
