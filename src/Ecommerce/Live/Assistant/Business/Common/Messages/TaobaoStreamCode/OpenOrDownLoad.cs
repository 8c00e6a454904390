/*
 * Mutable holder for one ExeOperation value, a separate type in its own namespace.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode
{
    internal class OpenOrDownLoad
    {
        public ExeOperation exeOperation;
    }
}
