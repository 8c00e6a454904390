/*
 * Mutable pair of a content string and a reopen flag, both public fields.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class TipDialog
    {
        public string content;
        public bool needReopen;
    }
}
