using System;

namespace Calabash.Common
{
    /// <summary>
    /// Typed publish and subscribe: one event a message type, handlers in ascending order.
    /// </summary>
    public interface IMessageBus
    {
        void Subscre<T>(Action<T> handler, int order);

        void Publish<T>(T message, bool syncExecution = false);
    }
}
