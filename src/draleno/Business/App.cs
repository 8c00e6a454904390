/*
 * Configures CEF for the process. One browser-process handler and one render-process handler are
 * created with the app and returned whenever CEF asks for them. Before command-line processing,
 * the browser process gets switches for GPU, GPU compositing and autoplay without a user gesture.
 */
using Xilium.CefGlue;

namespace draleno.Business
{
    sealed class App : CefApp
    {
        private CefBrowserProcessHandler _browserProcessHandler = new BrowserProcessHandler();
        private CefRenderProcessHandler _renderProcessHandler = new RenderProcessHandler();

        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return _browserProcessHandler;
        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }

        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            // An empty process type marks the main browser process; child processes such as
            // renderers get no switches here.
            if (string.IsNullOrEmpty(processType))
            {
                commandLine.AppendSwitch("enable-gpu");
                commandLine.AppendSwitch("enable-gpu-compositing");
                commandLine.AppendSwitch("autoplay-policy", "no-user-gesture-required");
            }
        }

        internal sealed class BrowserProcessHandler : CefBrowserProcessHandler
        {
            protected override void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
            {
            }
        }
    }
}
