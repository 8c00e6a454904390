/*
 * DownloadMessage pairs a DownloadMessageType with optional details. ProgressInfo and ErrorInfo
 * default to null when omitted, so a message built from a type alone carries neither. ProgressInfo
 * holds a downloading flag plus a nullable speed and size, where null means that figure is absent.
 * Both classes are immutable once constructed.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class DownloadMessage
    {
        public DownloadMessageType Type { get; }
        public ProgressInfo ProgressInfo { get; }

        public string ErrorInfo { get; }

        public DownloadMessage(DownloadMessageType type, ProgressInfo progressInfo = null, string errorInfo = null)
        {
            Type = type;
            ProgressInfo = progressInfo;
            ErrorInfo = errorInfo;
        }
    }

    internal class ProgressInfo
    {
        public bool IsDownloading { get; }
        public double? Speed { get; }
        public double? Size { get; }

        public ProgressInfo(bool isDownloading, double? speed, double? size)
        {
            IsDownloading = isDownloading;
            Speed = speed;
            Size = size;
        }
    }
}
