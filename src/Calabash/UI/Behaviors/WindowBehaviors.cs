/*
 * Closes the attached window when Close becomes true. The callback fires only when the value
 * changes, so setting false does nothing and setting true again while it is already true does not
 * call Close twice.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;

namespace Calabash.UI.Behaviors
{
    public class WindowBehaviors : Behavior<Window>
    {
        public static readonly DependencyProperty CloseProperty = DependencyProperty.Register("Close", typeof(bool), typeof(WindowBehaviors), new PropertyMetadata(false, OnCloseChanged));

        public bool Close
        {
            get => (bool)GetValue(CloseProperty);
            set => SetValue(CloseProperty, value);
        }

        private static void OnCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = ((WindowBehaviors)d).AssociatedObject;
            if ((bool)e.NewValue)
            {
                window.Close();
            }
        }
    }
}
