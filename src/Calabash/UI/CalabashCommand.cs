using System;
using System.Windows.Input;

namespace Calabash.UI
{
    /// <summary>
    /// A command that hands its parameter to an action; it can always execute.
    /// </summary>
    public class CalabashCommand : ICommand
    {
        private readonly Action<object> execute;

        public CalabashCommand(Action<object> execute)
        {
            this.execute = execute;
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
            execute(parameter);
        }
    }
}
