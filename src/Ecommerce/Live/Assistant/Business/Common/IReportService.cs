using Calabash.Common.NetworkDTO;

namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// Usage reports posted to the server.
    /// </summary>
    interface IReportService
    {
        void SendAppUsedInfo(AppUsedData data);
        void SendTaobaoDanmu(DanmuType type);
        void SendOpenObs();
    }
}
