namespace Ecommerce.Live.Assistant.Common
{
    /// <summary>
    /// The pending update may be skipped.
    /// </summary>
    internal class IgnorableMsg
    {
    }
}
