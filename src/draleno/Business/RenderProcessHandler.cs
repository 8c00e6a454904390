/*
 * Evaluates scripts sent from the browser process. The first message argument holds UTF-8 script
 * bytes, which run in the main frame's V8 context. The result string goes back to the browser
 * process under the same message name.
 */
using System.Text;
using Xilium.CefGlue;

namespace draleno.Business
{
    class RenderProcessHandler : CefRenderProcessHandler
    {
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            var binary = message.Arguments.GetBinary(0);
            var buffer = new byte[binary.Size];
            binary.GetData(buffer, binary.Size, 0);
            var script = Encoding.UTF8.GetString(buffer);

            var context = browser.GetMainFrame().V8Context;
            CefV8Value result;
            CefV8Exception exception;
            if (context.TryEval(script, context.GetBrowser().GetMainFrame().Url, 0, out result, out exception))
            {
                var response = CefProcessMessage.Create(message.Name);
                var value = result.GetStringValue();
                response.Arguments.SetString(0, value);
                browser.GetMainFrame().SendProcessMessage(CefProcessId.Browser, response);
            }

            // False is returned in every case, so CEF treats the message as unhandled. If
            // evaluation fails, no reply is sent.
            return false;
        }
    }
}
