/*
 * Keeps, for each event name, a list of Action<object[]> handlers sorted by an integer order, and
 * runs them in that order when the name is emitted. AddHandler and RemoveHandler change a name's
 * list and Emit copies it, all under one lock on the shared dictionary, because
 * ConcurrentDictionary guards only the map and not the lists inside it. Null or empty names and
 * null handlers are ignored without error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Calabash.Common
{
    internal class EventEmitter : IEventEmitter
    {
        private readonly ICalabashServiceProvider provider;
        /// <summary>
        /// Maps each event name to its handlers, kept in ascending HandlerOrder; a name gets an
        /// empty list the first time any of the three methods touches it.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<HandlerItem>> handlerMap = new();

        internal EventEmitter(ICalabashServiceProvider provider)
        {
            this.provider = provider;
        }
        /// <summary>
        /// Adding an equal delegate again (the same method on the same target) replaces its earlier
        /// entry and order rather than registering it twice.
        /// </summary>
        void IEventEmitter.AddHandler(string eventName, Action<object[]> handler, int handlerOrder)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }
            if (handler == null)
            {
                return;
            }
            lock (handlerMap)
            {
                var handlers = handlerMap.GetOrAdd(eventName, new List<HandlerItem>());
                // Equal delegates compare by target and method, so two separately created
                // delegates for the same instance method count as one, and the older entry is
                // dropped.
                handlers.Where(p => handler.Equals(p.HandlerAction)).ToList().ForEach(p =>
                {
                    handlers.Remove(p);
                });
                handlers.Add(new HandlerItem() { EventName = eventName, HandlerAction = handler, HandlerOrder = handlerOrder });
                // List.Sort is not stable, so handlers that share one order value have no fixed
                // relative order. Orders 5, 1, 3 run as 1, 3, 5.
                handlers.Sort((x, y) => x.HandlerOrder.CompareTo(y.HandlerOrder));

            }
        }
        void IEventEmitter.Emit(string eventName, params object[] args)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }
            // A snapshot copy is taken under the lock, so handlers may add or remove handlers while
            // running; an exception in one handler is swallowed and the rest still run.
            List<HandlerItem> snapshot;
            lock (handlerMap)
            {
                // An unknown name gets an empty list added here, so emitting it runs nothing.
                // Every handler receives the same args array.
                snapshot = handlerMap.GetOrAdd(eventName, new List<HandlerItem>()).ToList();
            }
            snapshot.ForEach(p =>
            {
                try
                {
                    (p.HandlerAction as Action<object[]>)?.Invoke(args);
                }
                catch (Exception)
                {
                }
            });
        }

        void IEventEmitter.RemoveHandler(string eventName, Action<object[]> handler)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }
            if (handler == null)
            {
                return;
            }
            lock (handlerMap)
            {
                var handlers = handlerMap.GetOrAdd(eventName, new List<HandlerItem>());
                handlers.Where(p => handler.Equals(p.HandlerAction)).ToList().ForEach(p =>
                {
                    handlers.Remove(p);
                });
                handlerMap.TryUpdate(eventName, handlers, handlers);
            }
        }

        private class HandlerItem
        {
            internal string EventName;
            internal int HandlerOrder;
            internal object HandlerAction;
        }
    }
}
