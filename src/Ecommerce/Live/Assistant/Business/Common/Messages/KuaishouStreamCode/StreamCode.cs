/*
 * Passes its server and code straight to CommonStreamCode and adds nothing of its own.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.KuaishouStreamCode
{
    internal class StreamCode : CommonStreamCode
    {
        public StreamCode(string server, string code) : base(server, code)
        {
        }
    }
}
