using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The charge window's browser handlers, which link the store page to ChargeService.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency)]
    class ChargeRequestHandler : CefRequestHandler, IRequestHandler
    {
    }

    [Inject(LifetimeType.InstancePerDependency)]
    class ChargeLoadHandler : CefLoadHandler, ILoadHandler
    {
    }
}
