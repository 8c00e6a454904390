using Calabash.Common;
using System;
using System.IO;

namespace Ecommerce.Live.Assistant.AppHost
{
    [Inject(LifetimeType.Singleton)]
    class AppConfigure : IAppConfigure
    {
        public bool DebugModel => AppHelper.Debug;

        /// <summary>
        /// The per-user folder under which logs, config.ini and downloaded updates all live.
        /// </summary>
        public string ApplicationDataPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ecommerce.Live.Assistant");
    }
}
