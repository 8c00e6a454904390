// Stand-in for Prism.Core's commands (Prism.Commands), written from this project's callers:
// view models build DelegateCommand(Action) and DelegateCommand<T>(Action<T>) and hand them to
// XAML bindings as ICommand. Only those constructors and ICommand are here.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// A command that runs an action without a parameter; it can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;

        public DelegateCommand(Action executeMethod)
        {
            this.executeMethod = executeMethod;
        }

        /// <summary>
        /// Never raised: the command has no condition, so whether it can execute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            executeMethod();
        }
    }

    /// <summary>
    /// A command that runs an action with the command parameter cast to T, e.g. the Window that a
    /// button passes as CommandParameter; it can always execute.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeMethod;

        public DelegateCommand(Action<T> executeMethod)
        {
            this.executeMethod = executeMethod;
        }

        /// <summary>
        /// Never raised: the command has no condition, so whether it can execute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            executeMethod((T)parameter);
        }
    }
}
