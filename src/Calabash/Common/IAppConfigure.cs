namespace Calabash.Common
{
    /// <summary>
    /// The program's settings; the program implements it.
    /// </summary>
    public interface IAppConfigure
    {
        bool DebugModel { get; }

        string ApplicationDataPath { get; }
    }
}
