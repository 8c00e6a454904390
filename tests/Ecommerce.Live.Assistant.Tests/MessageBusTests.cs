using Calabash.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    public class MessageBusTests
    {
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
            emitter.AddHandler("e", args => throw new InvalidOperationException(), 1);
            emitter.AddHandler("e", removed, 2);
            emitter.AddHandler("e", args => calls.Add("last"), 3);
            emitter.RemoveHandler("e", removed);

            emitter.Emit("e");
            emitter.Emit("other");

            Assert.Equal(new[] { "last" }, calls);
        }

        [Fact]
        public void BusDeliversByTypeInOrderAndSyncDeliveryIsDoneBeforePublishReturns()
        {
            var bus = CreateBus();
            var calls = new List<string>();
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
            Assert.NotEqual(Environment.CurrentManagedThreadId, handlerThread);
        }
    }
}
