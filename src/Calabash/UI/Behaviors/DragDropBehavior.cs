/*
 * Lets a FrameworkElement run an ICommand when something is dropped on it. Setting the PreviewDrop
 * attached property hooks the element's PreviewDrop event, and each drop looks the command up
 * again and executes it with the DragEventArgs as parameter. A change of the element's DataContext
 * unhooks the drop handler until the property is set again.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;

namespace Calabash.UI.Behaviors
{
    public class DragDropBehavior : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty PreviewDropProperty =
            DependencyProperty.RegisterAttached("PreviewDrop", typeof(ICommand), typeof(DragDropBehavior),
            new PropertyMetadata(null, PreviewDropChanged));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(DragDropBehavior));

        public static ICommand GetPreviewDrop(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(PreviewDropProperty);
        }

        public static void SetPreviewDrop(DependencyObject obj, ICommand value)
        {
            obj.SetValue(PreviewDropProperty, value);
        }

        public static object GetCommandParameter(DependencyObject obj)
        {
            return obj.GetValue(CommandParameterProperty);
        }

        public static void SetCommandParameter(DependencyObject obj, object value)
        {
            obj.SetValue(CommandParameterProperty, value);
        }

        private static void PreviewDropChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = obj as FrameworkElement;

            if (uiElement == null)
            {
                return;
            }

            // Declared before it is assigned so the lambda can refer to itself and remove its own
            // subscription after the first DataContext change.
            DependencyPropertyChangedEventHandler? dataContextChangedHandler = null;
            dataContextChangedHandler = (sender, args) =>
            {
                uiElement.PreviewDrop -= uiElement_PreviewDrop;
                uiElement.DataContextChanged -= dataContextChangedHandler;
            };

            // Removed first, so a command assigned again still runs once a drop.
            uiElement.PreviewDrop -= uiElement_PreviewDrop;
            uiElement.PreviewDrop += uiElement_PreviewDrop;
            uiElement.DataContextChanged += dataContextChangedHandler;
        }

        private static void uiElement_PreviewDrop(object sender, DragEventArgs e)
        {
            var element = sender as FrameworkElement;

            if (element != null)
            {
                // The command is read at drop time, so the latest value is used and a null one
                // makes the drop do nothing; CanExecute is not consulted.
                GetPreviewDrop(element)?.Execute(e);
            }
        }
    }
}
