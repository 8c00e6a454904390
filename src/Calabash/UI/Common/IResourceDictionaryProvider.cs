using System.Collections.Generic;
using System.Windows;

namespace Calabash.Common.UI
{
    /// <summary>
    /// Resource dictionaries for the application's resources; the application merges those of every
    /// provider.
    /// </summary>
    public interface IResourceDictionaryProvider
    {
        IEnumerable<ResourceDictionary> Resources { get; }
    }
}
