using Autofac;

namespace Ecommerce.Live.Assistant.AppHost
{
    /// <summary>
    /// The program's composition: every [Inject] type of the loaded assemblies in one container.
    /// </summary>
    static class AppBuilder
    {
        private static readonly object initializeLock = new object();
        private static bool initialized;

        /// <summary>
        /// The assemblies are loaded and scanned once; each call builds a new container from them.
        /// </summary>
        internal static IContainer Build(params string[] dependencyAssemblies)
        {
            lock (initializeLock)
            {
                if (!initialized)
                {
                    BuilderHelper.Initialize(dependencyAssemblies);
                    initialized = true;
                }
            }
            var builder = new ContainerBuilder();
            builder.Setup();
            return builder.Build();
        }
    }
}
