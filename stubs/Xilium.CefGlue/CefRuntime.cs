// Stand-in for Xilium.CefGlue, the .NET binding of CEF (the Chromium Embedded Framework), which is
// not available here. It declares only the CEF types and members that the program's code calls, and
// behaves as a plain browser engine so that code runs:
// - CefRuntime.Load has nothing to load; ExecuteProcess returns -1 in the browser process (no --type=
//   argument), as CEF does; Initialize keeps the CefApp.
// - CefBrowserHost.CreateBrowser creates a browser, reports it to the client's life-span handler, and
//   loads its URL. A load fetches the URL with HttpClient (which honours HttpClient.DefaultProxy), drives
//   the client's request handler, the resource request handler, its response filter (the body in
//   chunks through unmanaged in/out buffers, then a null input), OnResourceLoadComplete, and the load
//   handler's OnLoadEnd. An HTML page's src="..." resources are loaded as well, with the page's origin
//   as their initiator. Nothing is drawn.
// - Set-Cookie lands in the global request context's cookie manager, which sends cookies with later
//   requests and serves VisitAllCookies and DeleteCookies.
// - Process messages are delivered in-process at once: to the renderer, the render-process handler of
//   the CefApp given to Initialize; to the browser, the client's OnProcessMessageReceived. Script
//   evaluation (CefV8Context.TryEval) is handed to Jint, one engine a loaded page.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        internal static CefApp App { get; private set; }

        /// <summary>
        /// The stand-in is managed code throughout, so there is no native library to load.
        /// </summary>
        public static void Load(string path)
        {
        }

        /// <summary>
        /// Returns -1 in the browser process. A sub-process has nothing left to do, because the
        /// stand-in runs the renderer's work in the browser process, so it ends with 0.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            var commandLine = new CefCommandLine(args.Args);
            var processType = commandLine.GetSwitchValue("type");
            if (processType == null)
            {
                return -1;
            }
            application.OnBeforeCommandLineProcessing(processType, commandLine);
            return 0;
        }

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
        {
            application.OnBeforeCommandLineProcessing(string.Empty, new CefCommandLine(args.Args));
            App = application;
        }
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args;
        }

        internal string[] Args { get; }
    }

    public sealed class CefSettings
    {
        public int RemoteDebuggingPort { get; set; }

        public string BrowserSubprocessPath { get; set; }

        public string CachePath { get; set; }

        public bool MultiThreadedMessageLoop { get; set; }

        public bool WindowlessRenderingEnabled { get; set; }

        public string Locale { get; set; }

        public string AcceptLanguageList { get; set; }
    }

    public sealed class CefCommandLine
    {
        private readonly List<string> arguments;

        internal CefCommandLine(IEnumerable<string> args)
        {
            arguments = new List<string>(args);
        }

        public void AppendSwitch(string name)
        {
            arguments.Add("--" + name);
        }

        public void AppendSwitch(string name, string value)
        {
            arguments.Add("--" + name + "=" + value);
        }

        internal string GetSwitchValue(string name)
        {
            var prefix = "--" + name + "=";
            return arguments.FirstOrDefault(p => p.StartsWith(prefix))?.Substring(prefix.Length);
        }
    }

    public enum CefProcessId
    {
        Browser,
        Renderer,
    }

    public abstract class CefApp
    {
        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return null;
        }

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler()
        {
            return null;
        }

        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }
    }

    public abstract class CefBrowserProcessHandler
    {
        /// <summary>
        /// Not called: the stand-in launches no child process.
        /// </summary>
        protected internal virtual void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
        {
        }
    }

    public abstract class CefRenderProcessHandler
    {
        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            return false;
        }
    }
}
