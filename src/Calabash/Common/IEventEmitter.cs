/*
 * Named-event emitter contract, with handlers that take an object array and carry an order value.
 * A factory creates separate emitters.
 */
using System;

namespace Calabash.Common
{
    public interface IEventEmitter
    {
        void AddHandler(string eventName, Action<object[]> handler, int handlerOrder);

        void Emit(string eventName, params object[] args);

        void RemoveHandler(string eventName, Action<object[]> handler);
    }

    public interface IEventEmitterFactory
    {
        IEventEmitter Create();
    }
}
