using System;
using System.IO;
using draleno.Business;
using Xilium.CefGlue;

namespace browser_page
{
    /// <summary>
    /// CEF's sub-process (renderer, GPU and the rest): runs with draleno's App and returns CEF's exit
    /// code.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            CefRuntime.Load(Path.Combine(AppContext.BaseDirectory, "cef"));
            return CefRuntime.ExecuteProcess(new CefMainArgs(args), new App(), IntPtr.Zero);
        }
    }
}
