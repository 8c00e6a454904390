/*
 * Each Create call returns a new emitter with its own handler table, and every emitter gets the
 * provider this factory received.
 */
namespace Calabash.Common
{
    [Inject(LifetimeType.Singleton)]
    internal class EventEmitterFactory : IEventEmitterFactory
    {
        private readonly ICalabashServiceProvider serviceProvider;

        public EventEmitterFactory(ICalabashServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        IEventEmitter IEventEmitterFactory.Create()
        {
            return new EventEmitter(serviceProvider);
        }
    }
}
