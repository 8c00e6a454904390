/*
 * Links room sessions to daemon sessions. Connect creates a DaemonSession for the room's platform
 * and room id, stores the pair in map, subscribes forwarding handlers and then connects. Opened,
 * join-room and chat events go to the matching IRoomSession's process methods, and each open also
 * sends a report through IReportService. Disconnect closes and unhooks the daemon sessions mapped
 * to the given room.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using System.Collections.Generic;

namespace Ecommerce.Live.Assistant.Business.DanmuServices
{
    [Inject(LifetimeType.Singleton)]
    internal class DanmuService : IDanmuService
    {
        /// <summary>
        /// Keys are compared by reference, because DaemonSession does not override equality.
        /// Repeated Connect calls for one room add one entry each.
        /// </summary>
        private Dictionary<DaemonSession, IRoomSession> map = new Dictionary<DaemonSession, IRoomSession>();
        private readonly IReportService reportService;
        private readonly IDaemonComponent daemonComponent;

        public DanmuService(IReportService reportService, IDaemonComponent daemonComponent)
        {
            this.reportService = reportService;
            this.daemonComponent = daemonComponent;
        }

        public void Connect(IRoomSession roomSession)
        {
            // While the daemon component is not ready, nothing is created or stored, and the call
            // has no effect.
            if (!daemonComponent.ready)
            {
                return;
            }
            var daemonSession = new DaemonSession(roomSession.PlatformId, roomSession.RoomId);
            // The pair must be in map before Dispatcher runs, because Dispatcher looks the room up
            // there and attaches nothing if it is missing.
            map.Add(daemonSession, roomSession);
            Dispatcher(daemonSession);
            daemonSession.Connect();
        }

        public void Disconnect(IRoomSession roomSession)
        {
            foreach (var p in map)
            {
                if (p.Value == roomSession)
                {
                    p.Key.Close();
                    Undispatcher(p.Key);
                    map.Remove(p.Key);
                }
            }
        }

        /// <summary>
        /// Only three daemon events are forwarded. Gift, follow, notice, log and close events stay
        /// unsubscribed.
        /// </summary>
        private void Dispatcher(DaemonSession daemonSession)
        {
            if (map.ContainsKey(daemonSession))
            {
                var room = map[daemonSession];
                daemonSession.OnOpened += (s, e) =>
                {
                    room.OpenProcess(e);
                    reportService.SendTaobaoDanmu(Calabash.Common.NetworkDTO.DanmuType.Taobao);
                };
                daemonSession.OnJoinRoomMessage += (s, e) =>
                {
                    room.JoinRoomProcess(e.Data);
                };
                daemonSession.OnChatMessage += (s, e) =>
                {
                    room.ChatMessageProcess(e.Data);
                };
            }
        }

        /// <summary>
        /// Clearing the delegate fields removes every handler on them, not only the ones Dispatcher
        /// added.
        /// </summary>
        private void Undispatcher(DaemonSession daemonSession)
        {
            if (map.ContainsKey(daemonSession))
            {
                daemonSession.OnOpened = null;
                daemonSession.OnJoinRoomMessage = null;
                daemonSession.OnChatMessage = null;
            }
        }
    }
}
