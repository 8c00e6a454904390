namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// The three kinds of download report: progress, finished, or failed.
    /// </summary>
    enum DownloadMessageType
    {
        Progress,
        Complete,
        Error
    }
}
