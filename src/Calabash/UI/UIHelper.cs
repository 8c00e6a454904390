using Calabash.Application;
using Calabash.Common.UI;
using System;
using System.Windows;

namespace Calabash.UI
{
    public static class UIHelper
    {
        /// <summary>
        /// Builds a window from a module's view (whose root is a Window) with the view model
        /// registered under viewModelKey as its DataContext, calls action, when given, with both,
        /// and disposes the view model when the window closes.
        /// </summary>
        public static Window CreateWindow(ICalabashModule module, string view, string viewModelKey, Action<Window, IViewModel> action)
        {
            var serviceProvider = (System.Windows.Application.Current as ICalabashApplication).ServiceProvider;
            var window = (Window)module.CreateUIElement(view);
            var viewModel = serviceProvider.GetService<IViewModelFactory>().Create(viewModelKey);
            window.DataContext = viewModel;
            action?.Invoke(window, viewModel);
            if (viewModel is ViewModel model)
            {
                window.Closed += (sender, e) => model.OnWindowClosed();
            }
            return window;
        }
    }
}
