using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The views: the program opens its views by file name from the embedded "view"
    /// resources (ManifestResourceApplicationModule.CreateUIElement), and XamlReader reads them.
    /// </summary>
    public class ViewTests
    {
        [Fact]
        public void EveryViewTheProgramOpensIsEmbeddedAndWellFormed()
        {
            var programFolder = Path.GetFullPath(Path.Combine(ProgramAssembly.Folder, "../../.."));
            var files = Directory.GetFiles(programFolder, "*", SearchOption.AllDirectories)
                .Where(p => !Regex.IsMatch(p, @"[\\/](bin|obj)[\\/]")).ToList();
            // The names the sources pass to CreateWindow / CreateUIElement, and MainModule's MainView.
            var opened = files.Where(p => p.EndsWith(".cs"))
                .SelectMany(p => Regex.Matches(File.ReadAllText(p), "\"([^\"\\s]+\\.xaml)\""))
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Contains("main.xaml", opened);

            var views = ProgramAssembly.ManifestResourceNames()
                .Where(n => n.Contains(".view.", StringComparison.OrdinalIgnoreCase)).ToList();
            var missing = opened.Where(v => !views.Any(n => n.EndsWith("." + v, StringComparison.OrdinalIgnoreCase))).ToList();
            Assert.Empty(missing);

            // Each XAML file is well-formed (Load throws otherwise), and a resource dictionary holds
            // the string "Url" that MainWindow reads.
            var documents = files.Where(p => p.EndsWith(".xaml")).Select(p => XDocument.Load(p)).ToList();
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Assert.Contains(documents.Where(d => d.Root.Name.LocalName == "ResourceDictionary").SelectMany(d => d.Root.Elements()),
                e => (string)e.Attribute(x + "Key") == "Url");
        }
    }
}
