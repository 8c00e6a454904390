using System;

namespace Calabash.Common
{
    public delegate void StartupErrorHandler(IComponent component, Exception error);

    public delegate void StartupMessageHandler(IComponent component, string message);

    /// <summary>
    /// A part of the program that starts before the main window, in ascending StartupOrder.
    /// </summary>
    public interface IComponent
    {
        string Name { get; }

        int StartupOrder { get; }

        event StartupErrorHandler OnStartupError;

        event StartupMessageHandler OnStartupMessage;

        void Startup();

        void ShutDown();
    }
}
