/*
 * Keeps the created room sessions and hands out room numbers, reusing the lowest freed number
 * before growing. roomIndexList holds one flag per number: index i stands for room i+1 and is true
 * while that number is in use. Connect and Disconnect set RoomConnected and delegate to
 * IDanmuService. RemoveRoom frees the number, disconnects and drops the session.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ecommerce.Live.Assistant.Business.DanmuServices
{
    [Inject(LifetimeType.Singleton)]
    internal class RoomService : IRoomService
    {
        private readonly IDanmuService danmuService;
        /// <summary>
        /// Each session from CreateRoom is added here, and RemoveRoom takes it out.
        /// </summary>
        private ObservableCollection<IRoomSession> RoomCollection = new ObservableCollection<IRoomSession>();
        private List<bool> roomIndexList = new List<bool>();

        public RoomService(IDanmuService danmuService)
        {
            this.danmuService = danmuService;
        }

        public IRoomSession CreateRoom()
        {
            var index = GetRoomIndex();
            var roomSession = new RoomSession(index);
            RoomCollection.Add(roomSession);
            return roomSession;
        }

        /// <summary>
        /// Numbers start at 1. Flags [true,false,true] return 2 and mark slot 1 as used. With
        /// [true,true], a new flag is appended and 3 is returned.
        /// </summary>
        private int GetRoomIndex()
        {
            if (roomIndexList.Count > 0)
            {
                for (int i = 0; i < roomIndexList.Count; i++)
                {
                    if (roomIndexList[i] == false)
                    {
                        roomIndexList[i] = true;
                        return i + 1;
                    }
                }
            }
            roomIndexList.Add(true);
            return roomIndexList.Count;
        }

        public void RemoveRoom(IRoomSession roomSession)
        {
            // Converts the one-based room number back to a list slot. A session whose slot lies
            // beyond the list is left untouched.
            var index = roomSession.RoomIndex - 1;
            if (roomIndexList.Count > index)
            {
                roomIndexList[index] = false;
                Disconnect(roomSession);
                RoomCollection.Remove(roomSession);
            }
        }

        public void Connect(IRoomSession roomSession)
        {
            // A room without a RoomId is not connected and keeps its current RoomConnected value.
            if (!string.IsNullOrEmpty(roomSession.RoomId))
            {
                roomSession.RoomConnected = true;
                danmuService.Connect(roomSession);
            }
        }

        /// <summary>
        /// Runs unconditionally, so disconnecting a room that never connected just clears the flag
        /// and finds no daemon session to close.
        /// </summary>
        public void Disconnect(IRoomSession roomSession)
        {
            roomSession.RoomConnected = false;
            danmuService.Disconnect(roomSession);
        }
    }
}
