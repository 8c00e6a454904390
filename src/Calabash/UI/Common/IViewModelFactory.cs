namespace Calabash.Common.UI
{
    public interface IViewModelFactory
    {
        /// <summary>
        /// The view model registered under the key; a new one unless it is a singleton.
        /// </summary>
        IViewModel Create(string key);
    }
}
