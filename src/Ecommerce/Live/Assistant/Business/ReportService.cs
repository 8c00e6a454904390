/*
 * Posts usage reports as JSON to the report address plus a suffix for the kind of report:
 * "appused", "danmu" or "obs". Each call blocks until the post finishes. Every failure is caught
 * and logged with the report's name, so callers never see an exception.
 */
using Calabash.Common;
using Calabash.Common.NetworkDTO;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common;
using System;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Posts usage reports to the server; a report that cannot be sent is logged and dropped.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class ReportService : IReportService
    {
        private const string reportUrl = "http://assistant.example/api/report/";

        private readonly INetworkService networkService;
        private readonly ILogger logger;

        public ReportService(INetworkService networkService, ILoggerProvider loggerProvider)
        {
            this.networkService = networkService;
            logger = loggerProvider.GetLogger("ReportService");
        }

        public void SendAppUsedInfo(AppUsedData data)
        {
            Send("appused", data);
        }

        public void SendTaobaoDanmu(DanmuType type)
        {
            // The danmu type is sent in a type field as its enum name, not as its number.
            Send("danmu", new { type = type.ToString() });
        }

        public void SendOpenObs()
        {
            // An anonymous object with no members serializes to {}, so this post carries a JSON
            // body with no fields.
            Send("obs", new { });
        }

        private void Send(string report, object data)
        {
            try
            {
                networkService.Post(reportUrl + report, data);
            }
            catch (Exception e)
            {
                logger.Error("上报失败：" + report + " " + e.Message);
            }
        }
    }
}
