namespace Ecommerce.Live.Assistant.Common
{
    /// <summary>
    /// A newer version is being downloaded: the update window opens.
    /// </summary>
    internal class NeedUpdate
    {
    }
}
