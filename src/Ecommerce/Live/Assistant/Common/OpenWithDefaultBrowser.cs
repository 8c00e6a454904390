using System.Diagnostics;

namespace Ecommerce.Live.Assistant.Common
{
    static class OpenWithDefaultBrowser
    {
        /// <summary>
        /// Hands the address to the shell, which opens it in the user's default browser.
        /// </summary>
        public static void Open(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
