/*
 * Registers the application module under the key "Main", which App resolves to build its windows.
 * It passes this assembly, the id "live" and four string arguments to its base, and names
 * main.xaml as the main view.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;

namespace Ecommerce.Live.Assistant.UI
{
    [Inject(LifetimeType.Singleton, typeof(ICalabashModule), "Main")]
    class MainModule : ManifestResourceApplicationModule,
        ICalabashModule,
        IResourceDictionaryProvider,
        IUIElementFactory

    { 
        private const string moduleId = "live";

        public MainModule()
        : base(typeof(MainModule).Assembly, moduleId, "resource", "styles", "view","stringresource")
        {
        }

        string ICalabashModule.Id => moduleId;

        string ICalabashModule.Name => "直播设置";

        string ICalabashModule.MainView => "main.xaml";
    }
}
