namespace Calabash.Common.UI
{
    /// <summary>
    /// Resolves view models from the container by their key.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class ViewModelFactory : IViewModelFactory
    {
        private readonly ICalabashServiceProvider serviceProvider;

        public ViewModelFactory(ICalabashServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        IViewModel IViewModelFactory.Create(string key)
        {
            return serviceProvider.GetService<IViewModel>(key);
        }
    }
}
