/*
 * Mutable holder for a single ExeStatus value in a public field.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode
{
    internal class DouyinExeStatus
    {
        public ExeStatus exeStatus;
    }
}
