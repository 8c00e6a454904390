/*
 * Mutable holder for a single ExeStatus value in a public field.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode
{
    internal class TaobaoExeStatus
    {
        public ExeStatus exeStatus;
    }
}
