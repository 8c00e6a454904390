namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// Starts the registered components and shuts them down at exit.
    /// </summary>
    interface IComponentManger
    {
        delegate void ProgressChangeHandler(int total, int completed);

        delegate void StartupMessageHandler(string message);

        event ProgressChangeHandler OnProgress;

        event StartupMessageHandler OnMessage;

        void Initialize();

        void ShutDown();
    }
}
