/*
 * Immutable wrapper for one error text, fixed by the constructor and readable only internally.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.KuaishouStreamCode
{
    internal class ErrorInfo
    {
        internal string Message { get; }

        public ErrorInfo(string error)
        {
            Message = error;
        }
    }
}
