using Calabash.Protocol;
using System;

namespace Calabash.Transport.Client
{
    /// <summary>
    /// A connection to a protocol server: sends requests, hands each message received to the
    /// handlers of its type.
    /// </summary>
    public interface ITransportClient<TReq, TResp>
        where TReq : IMessage
        where TResp : IMessage
    {
        /// <summary>
        /// Handles every received response of type T.
        /// </summary>
        void AddHandler<T>(Action<T> handler) where T : TResp;

        /// <summary>
        /// Handles every received message of type T that any server may send, such as WelcomeResp.
        /// </summary>
        void AddCommonHandler<T>(Action<T> handler) where T : IMessage;

        void SendMessage(TReq message);

        /// <summary>
        /// Connects and starts receiving on a background task.
        /// </summary>
        void Connect();

        void Close();
    }
}
