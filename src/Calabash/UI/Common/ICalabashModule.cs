namespace Calabash.Common.UI
{
    /// <summary>
    /// A UI module: its views, registered under typeof(ICalabashModule) and a key such as "Main".
    /// </summary>
    public interface ICalabashModule : IUIElementFactory
    {
        string Id { get; }

        string Name { get; }

        /// <summary>
        /// The file name of the module's first view.
        /// </summary>
        string MainView { get; }
    }
}
