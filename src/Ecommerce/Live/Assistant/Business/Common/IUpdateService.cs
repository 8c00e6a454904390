namespace Ecommerce.Live.Assistant.Business.Common
{
    interface IUpdateService
    {
        void Start();
        void Install();
        /// <summary>
        /// Stop cancels a download that is running. Install runs the file that was downloaded.
        /// </summary>
        void Stop();
    }
}
