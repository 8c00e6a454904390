using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The built program (a WPF assembly, which the tests never load), read as a file.
    /// </summary>
    static class ProgramAssembly
    {
        public static string Folder
        {
            get
            {
                var tests = Path.GetDirectoryName(typeof(ProgramAssembly).Assembly.Location);
                var configuration = new DirectoryInfo(tests).Parent.Name;
                var root = Path.GetFullPath(Path.Combine(tests, "../../../../.."));
                return Path.Combine(root, "src/Ecommerce/Live/Assistant/UI/bin", configuration, "net10.0-windows");
            }
        }

        /// <summary>
        /// Its manifest resource names, in the order of its resource table.
        /// </summary>
        public static List<string> ManifestResourceNames()
        {
            using (var stream = File.OpenRead(Path.Combine(Folder, "Ecommerce.Live.Assistant.UI.dll")))
            using (var pe = new PEReader(stream))
            {
                var reader = pe.GetMetadataReader();
                return reader.ManifestResources.Select(handle => reader.GetString(reader.GetManifestResource(handle).Name)).ToList();
            }
        }
    }
}
