/*
 * Ties the shared live-tool behaviour to Taobao. Settings are stored under the "TaobaoLive"
 * section, operations arrive as OpenOrDownLoad messages, and status and stream codes go back out
 * as TaobaoExeStatus and StreamCode messages.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The Taobao streaming tool behind the Taobao stream-code tab.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class TaobaoLiveTool : LiveToolComponent
    {
        /// <summary>
        /// The multi-open tab also reads this section, so both find the same stored executable
        /// path.
        /// </summary>
        internal const string Section = "TaobaoLive";

        public TaobaoLiveTool(IWorkDirectoryStorage workDirectoryStorage, IMessageBus messageBus, ILoggerProvider loggerProvider)
            : base(workDirectoryStorage, messageBus, loggerProvider, Section)
        {
            // Each OpenOrDownLoad message is passed to Operate, which is inherited from
            // LiveToolComponent.
            messageBus.Subscre<OpenOrDownLoad>(e => Operate(e.exeOperation), 1);
        }

        protected override void PublishStatus(ExeStatus status)
        {
            messageBus.Publish(new TaobaoExeStatus() { exeStatus = status });
        }

        protected override void PublishStreamCode(bool isSuccess, string liveUrl, string liveCode)
        {
            messageBus.Publish(new StreamCode() { IsSuccess = isSuccess, LiveUrl = liveUrl, LiveCode = liveCode });
        }
    }
}
