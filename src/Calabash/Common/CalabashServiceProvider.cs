/*
 * Adapts an Autofac lifetime scope to ICalabashServiceProvider, forwarding each lookup to the
 * scope given to the constructor.
 */
using Autofac;
using System.Collections.Generic;

namespace Calabash.Common
{
    /// <summary>
    /// The container seen through ICalabashServiceProvider; as a singleton it gets the root scope.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class CalabashServiceProvider : ICalabashServiceProvider
    {
        private readonly ILifetimeScope scope;

        public CalabashServiceProvider(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        T ICalabashServiceProvider.GetService<T>()
        {
            return scope.Resolve<T>();
        }

        T ICalabashServiceProvider.GetService<T>(string key)
        {
            // Only registrations made under this key match, so a service registered without a key
            // is not found here.
            return scope.ResolveKeyed<T>(key);
        }

        IEnumerable<T> ICalabashServiceProvider.GetServices<T>()
        {
            // Autofac builds the sequence from every registration of T, so no registration gives
            // an empty sequence rather than an exception.
            return scope.Resolve<IEnumerable<T>>();
        }
    }
}
