/*
 * Builds an ASP.NET Core host for the controllers in TestController's assembly, starts it on the
 * given URL or the loopback default, and returns the running application.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Ecommerce.Live.Assistant.WebApi
{
    /// <summary>
    /// Serves the program's web API on a loopback address.
    /// </summary>
    static class WebApiHost
    {
        internal const string DefaultUrl = "http://127.0.0.1:5000";

        internal static WebApplication Start(string url = null)
        {
            url = url ?? DefaultUrl;
            var builder = WebApplication.CreateBuilder();
            builder.Services.AddControllers().AddApplicationPart(typeof(TestController).Assembly);
            var app = builder.Build();
            app.MapControllers();
            app.Urls.Add(url);
            // Blocks until the server is listening; the caller holds the returned app and is the
            // one to stop it.
            app.StartAsync().Wait();
            return app;
        }
    }
}
