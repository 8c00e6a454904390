using System;
using System.Threading.Tasks;

namespace Calabash.Common
{
    /// <summary>
    /// Sends each message type through one event of an emitter named by the type's full name.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class MessageBus : IMessageBus
    {
        private readonly IEventEmitter emitter;

        public MessageBus(IEventEmitterFactory emitterFactory)
        {
            emitter = emitterFactory.Create();
        }

        void IMessageBus.Subscre<T>(Action<T> handler, int order)
        {
            emitter.AddHandler(typeof(T).FullName, args => handler((T)args[0]), order);
        }

        /// <summary>
        /// With syncExecution the handlers have run when Publish returns; otherwise they run on a
        /// background task.
        /// </summary>
        void IMessageBus.Publish<T>(T message, bool syncExecution)
        {
            if (syncExecution)
            {
                emitter.Emit(typeof(T).FullName, message);
            }
            else
            {
                Task.Run(() => emitter.Emit(typeof(T).FullName, message));
            }
        }
    }
}
