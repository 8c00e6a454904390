using System.Windows;

namespace Calabash.Common.UI
{
    /// <summary>
    /// Builds a new element from a view, named by its file name, e.g. "main.xaml".
    /// </summary>
    public interface IUIElementFactory
    {
        FrameworkElement CreateUIElement(string view);
    }
}
