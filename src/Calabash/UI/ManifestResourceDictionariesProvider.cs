using Calabash.Common.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Calabash.UI
{
    /// <summary>
    /// The resource dictionaries kept as loose XAML in the named folders of the assemblies, each
    /// read with XamlReader.
    /// </summary>
    /// <remarks>
    /// The XAML files are EmbeddedResource items, which MSBuild names
    /// "&lt;RootNamespace&gt;.&lt;folder path, '/' made '.'&gt;.&lt;file name&gt;", e.g.
    /// "Ecommerce.Live.Assistant.UI.styles.Buttons.xaml" for styles/Buttons.xaml. So a resource is in
    /// folder F when its name contains ".F." (at any depth: view/danmu/X.xaml is in view), and it is
    /// the file N when its name ends with ".N"; both compared ignoring case. File names must not
    /// carry a culture part (X.zh-CN.xaml), which MSBuild would move to a satellite assembly.
    /// </remarks>
    public class ManifestResourceDictionariesProvider : IResourceDictionaryProvider
    {
        private readonly Assembly[] assemblies;
        private readonly string[] folders;

        public ManifestResourceDictionariesProvider(Assembly[] assemblies, params string[] folders)
        {
            this.assemblies = assemblies;
            this.folders = folders;
        }

        /// <summary>
        /// Read anew on each call, by folder in the order given, on the calling (UI) thread.
        /// </summary>
        public IEnumerable<ResourceDictionary> Resources
        {
            get
            {
                return assemblies
                    .SelectMany(assembly => folders.SelectMany(folder => FindXaml(assembly, folder)
                        .Select(name => (ResourceDictionary)LoadXaml(assembly, name))))
                    .ToList();
            }
        }

        /// <summary>
        /// The names of the assembly's XAML resources in the folder.
        /// </summary>
        internal static IEnumerable<string> FindXaml(Assembly assembly, string folder)
        {
            return assembly.GetManifestResourceNames()
                .Where(name => name.Contains("." + folder + ".", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase));
        }

        internal static object LoadXaml(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                return XamlReader.Load(stream);
            }
        }
    }
}
