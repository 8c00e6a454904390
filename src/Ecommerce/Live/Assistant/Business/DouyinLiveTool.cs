using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The Douyin streaming tool behind the Douyin stream-code tab.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class DouyinLiveTool : LiveToolComponent
    {
        internal const string Section = "DouyinLive";

        public DouyinLiveTool(IWorkDirectoryStorage workDirectoryStorage, IMessageBus messageBus, ILoggerProvider loggerProvider)
            : base(workDirectoryStorage, messageBus, loggerProvider, Section)
        {
            messageBus.Subscre<OpenOrDownLoad>(e => Operate(e.exeOperation), 1);
        }

        protected override void PublishStatus(ExeStatus status)
        {
            messageBus.Publish(new DouyinExeStatus() { exeStatus = status });
        }

        protected override void PublishStreamCode(bool isSuccess, string liveUrl, string liveCode)
        {
            messageBus.Publish(new StreamCode() { IsSuccess = isSuccess, LiveUrl = liveUrl, LiveCode = liveCode });
        }
    }
}
