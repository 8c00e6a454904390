using Calabash.Common.UI;
using System.ComponentModel;

namespace Calabash.UI
{
    /// <summary>
    /// Base of the view models: change notification for bindings, and Dispose, run when the window
    /// that UIHelper.CreateWindow built for it closes.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged, IViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void TriggerPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Nothing to release in the base; derived view models release theirs (browsers, for
        /// example) and call base.Dispose().
        /// </summary>
        protected virtual void Dispose()
        {
        }

        internal void OnWindowClosed()
        {
            Dispose();
        }
    }
}
