/*
 * Runs one daemon client connection for a single platform and room, and turns the daemon's
 * responses into .NET delegate calls. The client comes from ClientHelper.GetNamePipeClient the
 * first time Client is read. Initialize attaches handlers that drive a handshake: the welcome
 * reply sends a platform list request and a room selection, and the selection reply sends a
 * connect request. Room-open, open-error and room-closed replies update the RoomStatus before
 * raising their events. Danmu batches are split by message type into the per-type events. Connect
 * and Close change the status under a lock on the instance.
 */
using Calabash.Platform.Model;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Protocol.Daemon;
using Calabash.Transport.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ecommerce.Live.Assistant.Business.DanmuServices
{
    public class DaemonSession
    {
        private ITransportClient<IDaemonReqMessage, IDaemonRespMessage> client;
        private readonly string platformId;
        private readonly string roomName;
        private RoomStatus status;
        private readonly StreamWriter log;

        /// <summary>
        /// Connect proceeds only from Ready or Closed and moves the session to Connecting. Daemon
        /// replies set Open or Closed, and Close sets Closeing.
        /// </summary>
        public enum RoomStatus
        {
            Ready = 0,
            Connecting = 1,
            Open = 2,
            Closeing = 3,
            Closed = 4
        }

        /// <summary>
        /// These are public delegate fields rather than events, so outside code can assign or clear
        /// them outright, as DanmuService does when it disconnects.
        /// </summary>
        public EventHandler<ProtocolPreparedEventArgs> OnOpened;
        public EventHandler OnOpendFailed;
        public EventHandler OnClosed;

        public EventHandler<EventArgs<ChatMessage>> OnChatMessage;
        public EventHandler<EventArgs<JoinRoomMessage>> OnJoinRoomMessage;
        public EventHandler<EventArgs<SendGiftMessage>> OnSendGiftMessage;
        public EventHandler<EventArgs<FollowMessage>> OnFollowMessage;
        public EventHandler<EventArgs<NoticeMessage>> OnNoticeMessage;
        public EventHandler<EventArgs<List<Gift>>> OnGiftChange;
        public EventHandler<EventArgs<Calabash.Platform.Model.Common.Log>> OnLog;

        public DaemonSession(string platformId, string roomName)
        {
            this.platformId = platformId;
            this.roomName = roomName;
            status = RoomStatus.Ready;
        }

        private void WriteLog(IMessage data)
        {
        }

        internal ITransportClient<IDaemonReqMessage, IDaemonRespMessage> Client
        {
            // Double-checked creation: the outer null test skips the lock once the client exists,
            // and the inner test stops two racing threads from each building one.
            get
            {
                if (client == null)
                {
                    lock (this)
                    {
                        if (client == null)
                        {
                            Initialize(ClientHelper.GetNamePipeClient<IDaemonReqMessage, IDaemonRespMessage>("Calabash.Business.Daemon"));
                        }
                    }
                }
                return client;
            }
        }

        private void Initialize(ITransportClient<IDaemonReqMessage, IDaemonRespMessage> client)
        {
            // Narrows the list in the response to the entry whose Id matches this session's
            // platform, then logs it.
            client.AddHandler((GetSupportPlatformListResp x) =>
            {
                x.List = x.List.Where(p => p.Id == platformId).ToList();
                WriteLog(x);
            });
            // The welcome reply starts the handshake. It sends the platform list request and then
            // the room selection, in that order.
            client.AddCommonHandler((WelcomeResp x) =>
            {
                client.SendMessage(new GetSupportPlatformListReq());
                client.SendMessage(new SelectRoomReq { platformId = platformId, roomId = roomName });
            });
            // Second step of the handshake: an acknowledged selection is followed by a connect
            // request for the same platform and room.
            client.AddHandler((SelectRoomResp x) =>
            {
                client.SendMessage(new ConnectRoomReq() { platformId = platformId, room = roomName });
            });
            // Open is set before OnOpened fires, so a handler that reads Status already sees Open.
            client.AddHandler((RoomOpenResp x) =>
            {
                WriteLog(x);
                status = RoomStatus.Open;
                if (OnOpened != null)
                {
                    OnOpened(this, x.InitData);
                }
            });
            // A failed open leaves the session Closed, which lets Connect be called again.
            client.AddHandler((RoomOpenErrorResp x) =>
            {
                WriteLog(x);
                status = RoomStatus.Closed;
                if (OnOpendFailed != null)
                {
                    OnOpendFailed(this, new EventArgs());
                }
            });
            client.AddHandler((PropertyValueChangeResp x) =>
            {
                WriteLog(x);
            });
            // Each item's data is tested against every message type separately, so an object
            // matching several types raises each matching event. Items of other types are dropped.
            client.AddHandler((DanmuResp x) =>
            {
                WriteLog(x);
                x.items.Select(p => p.data).ToList().ForEach(p =>
                {
                    if (p is ChatMessage && OnChatMessage != null)
                    {
                        OnChatMessage(this, new EventArgs<ChatMessage>(p as ChatMessage));
                    }
                    if (p is JoinRoomMessage && OnJoinRoomMessage != null)
                    {
                        OnJoinRoomMessage(this, new EventArgs<JoinRoomMessage>(p as JoinRoomMessage));
                    }
                    if (p is SendGiftMessage && OnSendGiftMessage != null)
                    {
                        OnSendGiftMessage(this, new EventArgs<SendGiftMessage>(p as SendGiftMessage));
                    }
                    if (p is FollowMessage && OnFollowMessage != null)
                    {
                        OnFollowMessage(this, new EventArgs<FollowMessage>(p as FollowMessage));
                    }
                    if (p is NoticeMessage && OnNoticeMessage != null)
                    {
                        OnNoticeMessage(this, new EventArgs<NoticeMessage>(p as NoticeMessage));
                    }
                });
            });
            // The gift list from the response is passed through unchanged.
            client.AddHandler((GiftListChangedResp x) =>
            {
                WriteLog(x);
                if (OnGiftChange != null)
                {
                    OnGiftChange(this, new EventArgs<List<Gift>>(x.items));
                }
            });
            client.AddHandler((ReportResp x) =>
            {
                WriteLog(x);
                if (OnLog != null)
                {
                    OnLog(this, new EventArgs<Calabash.Platform.Model.Common.Log>(x.report));
                }
            });
            // Closed is set before OnClosed fires, so a handler can call Connect again.
            client.AddHandler((RoomClosedResp x) =>
            {
                WriteLog(x);
                status = RoomStatus.Closed;
                if (OnClosed != null)
                {
                    OnClosed(this, new EventArgs());
                }
            });
            client.AddHandler((DebugResp x) =>
            {
                WriteLog(x);
            });
            // The field is assigned last, after every handler is attached.
            this.client = client;
        }

        public void Connect()
        {
            // The status check and the move to Connecting happen under one lock, so concurrent
            // calls start at most one connection. Calls made while Connecting, Open or Closeing
            // return without doing anything.
            lock (this)
            {
                if (status != RoomStatus.Ready && status != RoomStatus.Closed)
                {
                    return;
                }
                status = RoomStatus.Connecting;
            }
            try
            {
                // The first read of Client creates the client and attaches its handlers, so the
                // handlers exist before the connection opens.
                Client.Connect();
            }
            catch (Exception ex)
            {
                // On failure the status goes back to Closed, so a later Connect can retry. No
                // failure event is raised.
                Console.WriteLine(ex.Message);
                status = RoomStatus.Closed;
            }
        }

        /// <summary>
        /// Close has no status guard: it sets Closeing, sends CloseRoomReq, then closes the client.
        /// If the client was never created, reading Client here creates it first. The status stays
        /// Closeing until a RoomClosedResp handler sets Closed.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                status = RoomStatus.Closeing;
            }
            Client.SendMessage(new CloseRoomReq());
            Client.Close();
        }

        public RoomStatus Status => status;
    }

    /// <summary>
    /// EventArgs that carries one value, read back through Data.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        private readonly T data;

        public EventArgs(T data)
        {
            this.data = data;
        }

        public T Data => data;
    }
}
