namespace Calabash.Common.UI
{
    /// <summary>
    /// Marks a view model; view models are registered under typeof(IViewModel) and a key such as
    /// "vm.mainwindow".
    /// </summary>
    public interface IViewModel
    {
    }
}
