/*
 * Logger contract with error and debug levels, plus a provider that creates named loggers.
 */
namespace Calabash.Common
{
    public interface ILogger
    {
        void Error(string message);

        void Debug(string message);
    }

    public interface ILoggerProvider
    {
        ILogger GetLogger(string name);
    }
}
