/*
 * Three separate immutable wrappers: two around a URL and one around a path. Because the types
 * differ, a receiver can tell which string it got from the type alone.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class LiveUrl
    {
        public LiveUrl(string url)
        {
            Url = url;
        }
        public string Url { get; }
    }

    internal class ReplayUrl
    {
        public ReplayUrl(string url)
        {
            Url = url;
        }
        public string Url { get; }
    }

    internal class ReplaySavePath
    {
        public ReplaySavePath(string path)
        {
            Path = path;
        }
        public string Path { get; }
    }
}
