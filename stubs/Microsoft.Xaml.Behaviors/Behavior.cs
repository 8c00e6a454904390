// Stand-in for Microsoft.Xaml.Behaviors.Wpf, written from this project's callers: the behaviours in
// Calabash.UI derive from Behavior<T>, and loose XAML attaches them with
// <b:Interaction.Behaviors>...</b:Interaction.Behaviors>. Only what they use is here.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// A behaviour that can be attached to one element. It is a Freezable so that, held in the
    /// element's behaviour collection, it shares the element's inheritance context and its
    /// bindings see the element's DataContext.
    /// </summary>
    public abstract class Behavior : Freezable
    {
        internal abstract void Attach(DependencyObject associatedObject);

        internal abstract void Detach();

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    /// <summary>
    /// A behaviour for elements of type T; OnAttached runs once AssociatedObject is set, OnDetaching
    /// before it is cleared.
    /// </summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        /// <summary>
        /// Nothing to do in the base; derived behaviours hook their element here.
        /// </summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>
        /// Nothing to do in the base; derived behaviours unhook their element here.
        /// </summary>
        protected virtual void OnDetaching()
        {
        }

        internal override void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = (T)associatedObject;
            OnAttached();
        }

        internal override void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }
    }
}
