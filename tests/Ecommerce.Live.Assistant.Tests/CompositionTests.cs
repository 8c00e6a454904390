using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    public interface IKeyedProbe
    {
    }

    /// <summary>
    /// BuilderHelper scans every loaded assembly, this one too: the only keyed [Inject] types are
    /// WPF view models, which the tests cannot load.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency, typeof(IKeyedProbe), "probe.keyed")]
    public class KeyedProbe : IKeyedProbe
    {
    }

    /// <summary>
    /// The start's composition: the container that AppBuilder builds.
    /// </summary>
    public class CompositionTests
    {
        [Fact]
        public void EveryServiceResolvesWithItsRegisteredLifetime()
        {
            using var container = AppBuilder.Build("Calabash", "draleno");
            foreach (var type in BuilderHelper.GetServiceTypes())
            {
                Assert.NotNull(container.Resolve(type));
            }
            Assert.Contains(typeof(ComponentManger), BuilderHelper.GetServiceTypes());
            Assert.DoesNotContain(typeof(LoginResourceRequestHandler), BuilderHelper.GetServiceTypes());

            Assert.Same(container.Resolve<IMessageBus>(), container.Resolve<MessageBus>());
            Assert.Same(container.Resolve<IMessageBus>(), container.Resolve<IMessageBus>());
            Assert.NotSame(container.Resolve<LoginResourceRequestHandler>(), container.Resolve<LoginResourceRequestHandler>());

            var provider = container.Resolve<ICalabashServiceProvider>();
            Assert.IsType<KeyedProbe>(provider.GetService<IKeyedProbe>("probe.keyed"));
            Assert.NotSame(provider.GetService<IKeyedProbe>("probe.keyed"), provider.GetService<IKeyedProbe>("probe.keyed"));
        }
    }
}
