namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// State of a streaming tool as its tab shows it.
    /// </summary>
    enum ExeStatus
    {
        isOpened,
        needInstall,
        needOpen,
        needReopen
    }
}
