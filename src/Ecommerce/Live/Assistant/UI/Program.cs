using Autofac;
using Calabash.Application;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.WebApi;
using System;

namespace Ecommerce.Live.Assistant.UI
{
    static class Program
    {
        /// <summary>
        /// Builds the container, creates the application, resolves every singleton so that each
        /// subscribes to the bus at once, starts the web API and runs the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var container = AppBuilder.Build("Calabash", "Calabash.UI", "draleno");
            var application = container.Resolve<ICalabashApplication>();
            foreach (var type in BuilderHelper.GetServiceTypes())
            {
                container.Resolve(type);
            }
            var webApi = WebApiHost.Start();
            application.Run();
            webApi.StopAsync().Wait();
        }
    }
}
