namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// Downloads the replay of the live page that the replay browser shows.
    /// </summary>
    interface ITaobaoReplay
    {
        void SetSavedFilePath(string path);
        void SetSavedFileName(string name);
        void DownloadStart();
        void DownloadCancel();
        void OpenSavedFilePath();
        ILiveManager GetLiveManager();
    }
}
