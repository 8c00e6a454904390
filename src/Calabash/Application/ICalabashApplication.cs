/*
 * Application contract exposing its service provider, an int-returning Run, and Shutdown.
 */
using Calabash.Common;

namespace Calabash.Application
{
    public interface ICalabashApplication
    {
        ICalabashServiceProvider ServiceProvider { get; }

        int Run();

        void Shutdown(int exitCode);
    }
}
