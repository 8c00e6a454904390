using Calabash.Common.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Calabash.UI
{
    /// <summary>
    /// A module whose views and resource dictionaries are loose XAML embedded in its assembly: the
    /// views in the folder "view", the resource dictionaries in the other named folders (see
    /// ManifestResourceDictionariesProvider for how resource names map to folders and files).
    /// </summary>
    public abstract class ManifestResourceApplicationModule : ManifestResourceDictionariesProvider, IUIElementFactory
    {
        private const string viewFolder = "view";

        private readonly Assembly assembly;
        private readonly string moduleId;

        protected ManifestResourceApplicationModule(Assembly assembly, string moduleId, params string[] folders)
            : base(new[] { assembly }, folders.Where(folder => !string.Equals(folder, viewFolder, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.assembly = assembly;
            this.moduleId = moduleId;
        }

        /// <summary>
        /// A new element read from the view of that file name, e.g. "main.xaml".
        /// </summary>
        public FrameworkElement CreateUIElement(string view)
        {
            var name = FindXaml(assembly, viewFolder).FirstOrDefault(p => p.EndsWith("." + view, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                throw new InvalidOperationException("Module " + moduleId + " has no view " + view);
            }
            return (FrameworkElement)LoadXaml(assembly, name);
        }
    }
}
