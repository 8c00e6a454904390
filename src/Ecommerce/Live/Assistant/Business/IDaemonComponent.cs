namespace Ecommerce.Live.Assistant.Business
{
    interface IDaemonComponent
    {
        /// <summary>
        /// True once the daemon holds its mutex.
        /// </summary>
        bool ready { get; }
    }
}
