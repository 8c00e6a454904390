using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The Douyin streaming tool behind the Douyin stream-code tab. The tab has no reopen panel: a
    /// tool running but not started here shows as needOpen, and Open ends a running instance before
    /// it starts the tool, so the code is read from the log of the run started here.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class DouyinLiveTool : LiveToolComponent
    {
        internal const string Section = "DouyinLive";

        public DouyinLiveTool(IWorkDirectoryStorage workDirectoryStorage, IMessageBus messageBus, ILoggerProvider loggerProvider)
            : base(workDirectoryStorage, messageBus, loggerProvider, Section)
        {
            messageBus.Subscre<OpenOrDownLoad>(e => Operate(e.exeOperation == ExeOperation.Open ? ExeOperation.ReOpen : e.exeOperation), 1);
        }

        protected override void PublishStatus(ExeStatus status)
        {
            messageBus.Publish(new DouyinExeStatus() { exeStatus = status == ExeStatus.needReopen ? ExeStatus.needOpen : status });
        }

        protected override void PublishStreamCode(bool isSuccess, string liveUrl, string liveCode)
        {
            messageBus.Publish(new StreamCode() { IsSuccess = isSuccess, LiveUrl = liveUrl, LiveCode = liveCode });
        }
    }
}
