/*
 * Exercises the Calabash.Common event emitter and message bus directly, without the app container.
 * For the emitter, the tests pin down several rules. Handlers run in ascending order number.
 * Re-adding the same delegate moves it instead of doubling it, and removed handlers are skipped. A
 * throwing handler does not stop the ones after it. Two method-group conversions of the same
 * method count as one handler, and a handler list being changed on another thread never makes a
 * handler run twice or be skipped. For the bus, delivery goes by message type in ascending order.
 * Sync delivery finishes before Publish returns, and the default delivery runs later on another
 * thread.
 */
using Calabash.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    public class MessageBusTests
    {
        /// <summary>
        /// Create is reached through the IEventEmitterFactory interface. The factory's constructor
        /// gets null in both helpers.
        /// </summary>
        private static IEventEmitter CreateEmitter() => ((IEventEmitterFactory)new EventEmitterFactory(null)).Create();

        private static IMessageBus CreateBus() => new MessageBus(new EventEmitterFactory(null));

        [Fact]
        public void EmitterRunsHandlersInAscendingOrderAndReplacesAReaddedHandler()
        {
            var emitter = CreateEmitter();
            var calls = new List<string>();
            Action<object[]> late = args => calls.Add("late");
            emitter.AddHandler("e", args => calls.Add("three:" + args[0]), 3);
            emitter.AddHandler("e", late, 1);
            emitter.AddHandler("e", args => calls.Add("two"), 2);
            // Re-adding the same delegate at 5 replaces its place at 1, so it runs once and runs
            // after the handler at 3.
            emitter.AddHandler("e", late, 5);

            emitter.Emit("e", "x");

            Assert.Equal(new[] { "two", "three:x", "late" }, calls);
        }

        [Fact]
        public void EmitterSkipsRemovedHandlersAndGoesOnAfterAThrowingOne()
        {
            var emitter = CreateEmitter();
            var calls = new List<string>();
            Action<object[]> removed = args => calls.Add("removed");
            // The exception from the first handler must not stop "last", and it must not reach the
            // test.
            emitter.AddHandler("e", args => throw new InvalidOperationException(), 1);
            emitter.AddHandler("e", removed, 2);
            emitter.AddHandler("e", args => calls.Add("last"), 3);
            emitter.RemoveHandler("e", removed);

            emitter.Emit("e");
            // Emitting a name with no handlers does nothing.
            emitter.Emit("other");

            Assert.Equal(new[] { "last" }, calls);
        }

        /// <summary>
        /// Each use of recorder.Record creates a new delegate, but the delegates compare equal
        /// because they share a target and a method.
        /// </summary>
        private sealed class Recorder
        {
            internal int Calls;

            internal void Record(object[] args) => Calls++;
        }

        [Fact]
        public void EmitterKnowsAMethodGroupPassedAgainAsTheSameHandler()
        {
            var emitter = CreateEmitter();
            var recorder = new Recorder();
            emitter.AddHandler("e", recorder.Record, 1);
            // The second add replaces the first, so one emit makes one call, and a single remove
            // leaves nothing to call.
            emitter.AddHandler("e", recorder.Record, 2);
            emitter.Emit("e");
            emitter.RemoveHandler("e", recorder.Record);
            emitter.Emit("e");

            Assert.Equal(1, recorder.Calls);
        }

        [Fact]
        public async Task EmitterRunsEachHandlerOnceWhileAnotherThreadAddsAndRemovesHandlers()
        {
            var emitter = CreateEmitter();
            var calls = 0;
            // The counting handler sits at 50 among twenty no-op handlers at orders 0 to 95.
            emitter.AddHandler("e", args => calls++, 50);
            for (var i = 0; i < 20; i++)
            {
                emitter.AddHandler("e", args => { }, i * 5);
            }
            using var stop = new CancellationTokenSource();
            // While emits run, another task keeps adding and removing a new handler at orders 0 to
            // 99.
            var changer = Task.Run(() =>
            {
                for (var i = 0; !stop.IsCancellationRequested; i++)
                {
                    Action<object[]> handler = args => { };
                    emitter.AddHandler("e", handler, i % 100);
                    emitter.RemoveHandler("e", handler);
                }
            });

            var emits = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Emit runs handlers on the calling thread, so calls must equal emits after each one.
            // The loop ends at the first mismatch or after 2 seconds.
            while (calls == emits && watch.ElapsedMilliseconds < 2000)
            {
                emitter.Emit("e");
                emits++;
            }
            stop.Cancel();
            await changer;

            Assert.Equal(emits, calls);
        }

        [Fact]
        public void BusDeliversByTypeInOrderAndSyncDeliveryIsDoneBeforePublishReturns()
        {
            var bus = CreateBus();
            var calls = new List<string>();
            // The lower number runs first even though it was subscribed second, and the int
            // subscriber never sees a string.
            bus.Subscre<string>(s => calls.Add("second:" + s), 20);
            bus.Subscre<string>(s => calls.Add("first:" + s), 10);
            bus.Subscre<int>(i => calls.Add("int"), 0);

            bus.Publish("m", syncExecution: true);

            Assert.Equal(new[] { "first:m", "second:m" }, calls);
        }

        [Fact]
        public void BusAsyncDeliveryRunsOnABackgroundTaskAfterPublishReturns()
        {
            var bus = CreateBus();
            var gate = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            int handlerThread = 0;
            // The handler blocks on the gate, so an async Publish must return before the handler
            // finishes.
            bus.Subscre<string>(s =>
            {
                gate.Wait(TimeSpan.FromSeconds(10));
                handlerThread = Environment.CurrentManagedThreadId;
                done.Set();
            }, 0);

            bus.Publish("m");
            Assert.False(done.IsSet);
            gate.Set();

            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            // The handler ran on a thread other than the test's.
            Assert.NotEqual(Environment.CurrentManagedThreadId, handlerThread);
        }
    }
}
