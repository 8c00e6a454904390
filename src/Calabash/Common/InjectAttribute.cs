using System;

namespace Calabash.Common
{
    /// <summary>
    /// How long a registered type lives in the container.
    /// </summary>
    public enum LifetimeType
    {
        Singleton,
        InstancePerDependency
    }

    /// <summary>
    /// Marks a class for registration in the container; with a key type and key it is also
    /// registered under that key, e.g. a view model under typeof(IViewModel) and "vm.mainwindow".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class InjectAttribute : Attribute
    {
        public InjectAttribute(LifetimeType lifetime, Type keyType = null, string key = null)
        {
            Lifetime = lifetime;
            KeyType = keyType;
            Key = key;
        }

        public LifetimeType Lifetime { get; }

        public Type KeyType { get; }

        public string Key { get; }
    }
}
