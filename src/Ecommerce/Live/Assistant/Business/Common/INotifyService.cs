namespace Ecommerce.Live.Assistant.Business.Common
{
    interface INotifyService
    {
        /// <summary>
        /// Returns at once. The notice is fetched in the background.
        /// </summary>
        void Start();
    }
}
