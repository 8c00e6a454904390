/*
 * Mutable holder for a single ExeOperation value in a public field.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode
{
    internal class OpenOrDownLoad
    {
        public ExeOperation exeOperation;
    }
}
