/*
 * Component named "Browser", startup order 1, that brings up the CEF runtime once per process.
 * Startup first tries to load libcef from the "cef" folder next to the executable. If that fails,
 * it downloads a JSON descriptor for the process architecture, fetches the https zip the
 * descriptor names, extracts it into that folder and loads again. It then creates the cache folder
 * under the application data path, fills CefSettings and initializes CEF with
 * draleno.Business.App. Progress and load failures go out through the OnStartupMessage and
 * OnStartupError events.
 */
using Calabash.Common;
using Calabash.Util.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xilium.CefGlue;


namespace draleno.Business
{
    /// <summary>
    /// Singleton component; the runtime guard below is static, so even separate instances
    /// initialize CEF only once.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class BrowserComponent : IComponent
    {
        private string app_data_path;
        private bool debug_model;
        /// <summary>
        /// The path and debug flag are read once here and used later by Startup.
        /// </summary>
        public BrowserComponent(IAppConfigure appConfigure)
        {
            app_data_path = appConfigure.ApplicationDataPath;
            debug_model = appConfigure.DebugModel;
        }

        string IComponent.Name => "Browser";

        int IComponent.StartupOrder => 1;


        /// <summary>
        /// Private backing events. The explicit interface events below only forward add and remove
        /// to them, and ReportInfo and ReportError raise them.
        /// </summary>
        event StartupErrorHandler OnStartupError;
        event StartupMessageHandler OnStartupMessage;

        void IComponent.ShutDown()
        {
            ShutDown();
        }

        void IComponent.Startup()
        {
            Startup();
        }
        event StartupErrorHandler IComponent.OnStartupError
        {
            add
            {
                OnStartupError += value;
            }
            remove
            {
                OnStartupError -= value;
            }
        }
        event StartupMessageHandler IComponent.OnStartupMessage
        {
            add
            {
                OnStartupMessage += value;
            }
            remove
            {
                OnStartupMessage -= value;
            }
        }

        private static string GetAppPath()
        {
            // Capacity in wide characters that is passed to the Win32 call.
            int MAX_PATH = 2048;
            // MAX_PATH wide characters, two bytes each.
            var pBuffer = Marshal.AllocHGlobal(MAX_PATH * 2);
            // A zero module handle asks for the path of the running executable. The call returns
            // the number of characters written, or zero on failure.
            var iLength = Win32Helper.GetModuleFileNameW(System.IntPtr.Zero, pBuffer, MAX_PATH);

            var ret = string.Empty;

            if (iLength > 0)
            {
                ret = Marshal.PtrToStringAuto(pBuffer);
                var file = Path.GetFileName(ret);
                // Removing the file name leaves the directory with its trailing separator; for
                // example, C:\app\host.exe gives C:\app\. On failure the result stays empty, so
                // Path.Combine later yields a relative path.
                ret = ret.Replace(file, "");
            }

            Marshal.FreeHGlobal(pBuffer);

            return ret;
        }
        private static string GetBrowserSubprocessPath()
        {
            string subprocess_file_name = "browser-page.exe";

            // Candidates are checked in order: next to the entry assembly, next to the executable,
            // then the current directory. The last candidate is returned even if no file exists
            // there.
            var path = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath), subprocess_file_name);

            if (!File.Exists(path))
            {
                path = Path.Combine(GetAppPath(), subprocess_file_name);
            }
            if (!File.Exists(path))
            {
                path = Path.Combine(Environment.CurrentDirectory, subprocess_file_name);
            }

            return path;
        }

        /// <summary>
        /// Double-checked guard. The unlocked test skips the lock once CEF is initialized, and the
        /// second test inside the lock stops two concurrent callers from both initializing.
        /// </summary>
        static object lockThis = new object();
        static bool initialized = false;

        string GetArch()
        {
            // Pointer size picks the runtime flavour: 4 bytes means a 32-bit process and x86,
            // anything else x64. The value chooses the descriptor file to download.
            if (IntPtr.Size != 4)
                return "x64";
            return "x86";
        }
        private void Startup()
        {
            if (!initialized)
            {
                lock (lockThis)
                {
                    if (!initialized)
                    {
                        // 如果找不到CEF运行时，尝试下载运行时。
                        var libcef_target_path = Path.Combine(GetAppPath(), "cef");
                        // A failed first load means the runtime is missing or unusable; that
                        // starts the download and one more load.
                        var libcef_load_failed = false;
                        try
                        {
                            CefRuntime.Load(libcef_target_path);
                        }
                        catch (Exception)
                        {
                            libcef_load_failed = true;
                        }

                        if (libcef_load_failed)
                        {
                            ReportInfo("正在下载运行时");
                            // Exceptions from the download and extraction are not caught here.
                            // They propagate out of Startup instead of going through ReportError.
                            SetupLibCEF(libcef_target_path);
                            try
                            {
                                CefRuntime.Load(libcef_target_path);
                            }
                            catch
                            {
                                ReportError(new Exception("运行时加载失败"));
                                // Returning leaves initialized false, so a later Startup call
                                // starts again from the beginning.
                                return;
                            }
                        }

                        var cache_path = Path.Combine(app_data_path, "browser", "cache");
                        if (!Directory.Exists(cache_path))
                        {
                            // CreateDirectory also creates any missing parent folders before CEF
                            // receives the path as CachePath.
                            Directory.CreateDirectory(cache_path);
                        }

                        CefSettings settings = new CefSettings();
                        // The remote debugging endpoint is opened in debug mode only.
                        if (debug_model)
                        {
                            settings.RemoteDebuggingPort = 12345;
                        }
                        // Child processes are launched from this separate executable instead of
                        // relaunching the host.
                        settings.BrowserSubprocessPath = GetBrowserSubprocessPath();
                        settings.CachePath = cache_path;
                        // With the multithreaded message loop, CEF runs its own message-loop
                        // thread, so the host does not pump CEF messages. Windowless rendering
                        // allows off-screen browsers.
                        settings.MultiThreadedMessageLoop = true;
                        settings.WindowlessRenderingEnabled = true;
                        settings.Locale = "zh-CN";
                        settings.AcceptLanguageList = "zh-CN,zh,en,zh-TW";
                        var app = new App();
                        var mainArgs = new CefMainArgs(new string[0]);
                        // ExecuteProcess returns -1 in the browser process. Any other value means
                        // this process ran as a CEF subprocess and has finished, so Initialize is
                        // skipped.
                        if (CefRuntime.ExecuteProcess(mainArgs, app, System.IntPtr.Zero) != -1)
                        {
                            return;
                        }

                        CefRuntime.Initialize(mainArgs, settings, app, IntPtr.Zero);
                        // Set only after Initialize returns, so an exception from Initialize
                        // leaves the guard open.
                        initialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// Three local steps run in order: resolve the zip URL from the descriptor, download the
        /// zip to a temporary file, then extract it over the target folder.
        /// </summary>
        private void SetupLibCEF(string libcef_target_path)
        {
            Func<string> get_libcef_url = () =>
            {
                var get_resource_url = string.Format("https://cdn-tools.example/assistant/update/runtime/cef/3770/{0}.json", GetArch());

                var get_success = false;
                var try_count = 0;

                var fail_msg = string.Empty;


                var url = string.Empty;

                // try_count starts at 0 and the loop runs while it is at most 3. A non-OK status
                // or an unreadable body therefore allows four attempts, 200 ms apart. Exceptions
                // from GetAsync itself are not caught and end the whole setup.
                while (!get_success && try_count <= 3)
                {
                    using (var client = new HttpClient())
                    {
                        using var response = client.GetAsync(get_resource_url).Result;
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            try_count++;
                            fail_msg = "获取LibCef资源信息失败";
                            Thread.Sleep(200);
                            continue;
                        }

                        string content = string.Empty;
                        try
                        {
                            content = response.Content.ReadAsStringAsync().Result;
                        }
                        catch
                        {
                            try_count++;
                            fail_msg = "获取LibCef资源信息失败";
                            Thread.Sleep(200);
                            continue;
                        }
                        // A descriptor without a zip entry, or whose url is missing or not https,
                        // throws at once with no further attempts.
                        JObject obj = (JObject)JsonConvert.DeserializeObject(content);
                        JToken token;
                        if (obj.TryGetValue("zip", out token))
                        {
                            // The runtime is loaded into this process, so it is taken over https only.
                            if (token.Value<JObject>().TryGetValue("url", out token) && new Uri(token.Value<string>()).Scheme == Uri.UriSchemeHttps)
                            {
                                url = token.Value<string>();
                                get_success = true;
                                // get_success is now true, so continue ends the loop.
                                continue;
                            }

                            throw new Exception("解析LibCef资源定义文件失败");
                        }
                        throw new Exception("解析LibCef资源定义文件失败");
                    }
                }

                if (get_success)
                {
                    return url;
                }

                // After four failed attempts, the message of the last failure is thrown.
                throw new Exception(fail_msg);
            };

            // Uses the same retry pattern as the descriptor fetch. The body is copied to the file
            // in 81920-byte chunks through one reused buffer.
            Action<string, string> download_libcef = (url, temp_file_path) =>
            {
                var try_success = false;
                var try_count = 0;

                var fail_msg = string.Empty;

                //try downloade
                var bufferSize = 81920;
                var buffer = new byte[bufferSize];
                while (!try_success && try_count <= 3)
                {
                    using (var client = new HttpClient())
                    {
                        using var response = client.GetAsync(url).Result;

                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            try_count++;
                            fail_msg = "下载LibCef运行时失败";
                            Thread.Sleep(200);
                            continue;
                        }

                        Stream stream = null;
                        try
                        {
                            stream = response.Content.ReadAsStreamAsync().Result;

                            if (stream == null)
                            {
                                throw new Exception("下载LibCef运行时失败");
                            }
                        }
                        catch
                        {
                            try_count++;
                            fail_msg = "下载LibCef运行时失败";
                            Thread.Sleep(200);
                            continue;
                        }

                        // GetTempFileName has already created the file empty, so OpenOrCreate
                        // writes from its start. Both streams are disposed when the copy ends.
                        int bytesRead = 0;
                        using (stream)
                        using (var fs = new FileStream(temp_file_path, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            while ((bytesRead = stream.Read(buffer, 0, bufferSize)) > 0)
                            {
                                fs.Write(buffer, 0, bytesRead);
                            }

                            fs.Flush();
                            fs.Close();
                            try_success = true;
                        }

                    }
                }

                if (!try_success)
                {
                    throw new Exception(fail_msg);
                }
            };

            Action<string, string> unzip_file = (zipFilePath, targetPath) =>
            {
                try
                {
                    if (!Directory.Exists(targetPath))
                    {
                        Directory.CreateDirectory(targetPath);
                    }

                    // The third argument overwrites existing files, so files already in the folder
                    // are replaced.
                    ZipFile.ExtractToDirectory(zipFilePath, targetPath, true);
                }
                catch (Exception)
                {
                    // Any failure, including a bad archive, is rethrown as one generic exception;
                    // the original is not kept as the inner exception.
                    throw new Exception("LibCef运行时文件解压失败");
                }
            };

            var temp_file_path = System.IO.Path.GetTempFileName();
            download_libcef(get_libcef_url(), temp_file_path);
            // Extraction starts only after the download completes, and both run on the thread
            // calling Startup, inside its lock.
            unzip_file(temp_file_path, libcef_target_path);

        }


        private void ReportInfo(string msg)
        {
            // With no subscribers, the message is simply dropped.
            if (OnStartupMessage != null)
            {
                OnStartupMessage.Invoke(this, msg);
            }
        }
        private void ReportError(Exception e)
        {
            // Likewise, without a subscriber a load failure reaches no one.
            if (OnStartupError != null)
            {
                OnStartupError.Invoke(this, e);
            }
        }

        private void ShutDown()
        {

        }

        
    }
}
