namespace Ecommerce.Live.Assistant.Common
{
    /// <summary>
    /// Percentage of the installer downloaded, 0 to 100.
    /// </summary>
    internal class DownloadProgress
    {
        public int progress;
    }
}
