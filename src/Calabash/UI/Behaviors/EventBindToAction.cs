/*
 * Subscribes a method of the element's DataContext to one of the element's events, with both
 * chosen by name through ActionName and EventName. The event lookup is built on attach. The method
 * lookup and the binding wait until the element gets a presentation source, and that handler then
 * removes itself, so the binding is tried only once.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Calabash.UI.Behaviors
{
    public class EventBindToAction : Behavior<FrameworkElement>
    {
        private FrameworkElement element;
        private Dictionary<string, EventInfo> events;
        private Dictionary<string, MethodInfo> actions;
        private object dataContext;

        public string ActionName { get; set; }

        public string EventName { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            element = AssociatedObject;
            events = element.GetType().GetEvents().ToDictionary(p => p.Name, p => p);
            PresentationSource.AddSourceChangedHandler(element, PresentationSourceChangedHandler);
        }

        private void PresentationSourceChangedHandler(object sender, SourceChangedEventArgs e)
        {
            dataContext = element.DataContext;
            if (dataContext != null)
            {
                // Grouping by name keeps ToDictionary from failing on overloads; GetMethods has no
                // fixed order, so which overload is kept is not defined.
                actions = dataContext.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
                if (!string.IsNullOrEmpty(ActionName) && !string.IsNullOrEmpty(EventName))
                {
                    DoBinding();
                }
            }
            PresentationSource.RemoveSourceChangedHandler(element, PresentationSourceChangedHandler);
        }

        private void DoBinding()
        {
            if (element.DataContext == null)
            {
                return;
            }
            if (actions.TryGetValue(ActionName, out var action) && events.TryGetValue(EventName, out var evt))
            {
                try
                {
                    // CreateDelegate throws when the method's signature does not fit the event's
                    // handler type; the exception is written to the console and no handler is
                    // added.
                    var d = Delegate.CreateDelegate(evt.EventHandlerType, dataContext, action);
                    evt.AddEventHandler(element, d);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }
    }
}
