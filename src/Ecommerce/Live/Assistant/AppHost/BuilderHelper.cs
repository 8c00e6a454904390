/*
 * Scans the assemblies loaded in the current AppDomain for types that carry InjectAttribute,
 * records each one with its key and lifetime, and later registers them with an Autofac
 * ContainerBuilder. Initialize must run before GetServiceTypes or Setup, since both read the list
 * it fills. Calling Initialize again appends every type a second time. InstancePerDependency types
 * get a fresh instance on each resolve. Any other lifetime becomes a single instance that is also
 * exposed as object, and GetServiceTypes returns only those.
 */
using Autofac;
using Calabash.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ecommerce.Live.Assistant.AppHost
{
    /// <summary>
    /// 应用程序构建辅助类
    /// </summary>
    static class BuilderHelper
    {
        /// <summary>
        /// One discovered type, plus the registration details copied from its InjectAttribute.
        /// </summary>
        class Item
        {
            internal Type RegistType;
            internal Type KeyType;
            internal string Key;
            internal LifetimeType lifetime;
        }
        static List<Item> types = new List<Item>();

        internal static void Initialize(string[] dependency_assemblies)
        {
            // Loading the named assemblies first puts them into the AppDomain, so the scan below
            // sees their types. With null, only assemblies that are already loaded are scanned.
            if (dependency_assemblies != null)
            {
                foreach (var ass in dependency_assemblies)
                {
                    Assembly.Load(ass);
                }
            }

            var assemblies = new List<Assembly>();
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            // GetTypes throws ReflectionTypeLoadException if an assembly's types cannot be loaded,
            // and that ends the whole scan.
            assemblies.SelectMany(p => p.GetTypes())
                .Where(p => p.GetCustomAttributes<InjectAttribute>().Any())
                .ToList()
                .ForEach(p =>
                {
                    // A type with more than one InjectAttribute makes GetCustomAttribute throw
                    // AmbiguousMatchException.
                    var attr = p.GetCustomAttribute<InjectAttribute>();
                    types.Add(new Item()
                    {
                        RegistType = p,
                        Key = attr.Key,
                        KeyType = attr.KeyType,
                        lifetime = attr.Lifetime
                    });
                });
        }

        internal static Type[] GetServiceTypes()
        {
            // Returns the types registered as single instances, which are the same ones Setup also
            // exposes as object.
            return types.Where(p => p.lifetime != LifetimeType.InstancePerDependency).Select(p => p.RegistType).ToArray();
        }

        internal static void Setup(this ContainerBuilder builder)
        {
            types.ForEach(p => 
            {
                if (p.lifetime == LifetimeType.InstancePerDependency)
                {
                    var registBuilder = builder.RegisterType(p.RegistType).AsSelf().AsImplementedInterfaces().InstancePerDependency();
                    // A key is applied only when both Key and KeyType are set. If either is
                    // missing, the registration stays unkeyed.
                    if (!string.IsNullOrEmpty(p.Key) && p.KeyType != null)
                    {
                        registBuilder.Keyed(p.Key, p.KeyType);
                    }
                }
                else
                {
                    // As<object>() also registers each singleton under the object service, so all
                    // of them can be resolved together as object.
                    var registBuilder = builder.RegisterType(p.RegistType).As<object>().AsSelf().AsImplementedInterfaces().SingleInstance();
                    if (!string.IsNullOrEmpty(p.Key) && p.KeyType != null)
                    {
                        registBuilder.Keyed(p.Key, p.KeyType);
                    }
                }
            });
        }
    }
}
