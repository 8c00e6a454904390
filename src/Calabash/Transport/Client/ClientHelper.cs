using Calabash.Protocol;

namespace Calabash.Transport.Client
{
    public static class ClientHelper
    {
        /// <summary>
        /// A client of the named pipe on this machine; each Connect opens a new connection.
        /// </summary>
        public static ITransportClient<TReq, TResp> GetNamePipeClient<TReq, TResp>(string pipeName)
            where TReq : IMessage
            where TResp : IMessage
        {
            return new NamePipeClient<TReq, TResp>(pipeName);
        }
    }
}
