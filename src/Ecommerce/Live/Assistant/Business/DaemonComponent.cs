/*
 * Runs the external daemon.exe process as a startup component and stops it on shutdown. Startup
 * launches the process with a mutex name and an exit event name on its command line. It then polls
 * in the background until that named mutex exists; this is the only readiness signal and sets the
 * flag read through IDaemonComponent.ready. ShutDown signals the exit event and waits on the same
 * mutex. Launch failures go to OnStartupError, which the component manager treats as a failed
 * startup.
 */
using Calabash.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ecommerce.Live.Assistant.Business
{

    [Inject(LifetimeType.Singleton)]
    class DaemonComponent : IComponent, IDaemonComponent
    {
        private readonly IMessageBus messageBus;
        private readonly IAppConfigure appConfigure;

        private bool _ready;
        bool IDaemonComponent.ready { get { return _ready; } }

        private readonly string name = "星河弹幕协议组件";
        /// <summary>
        /// The component manager sorts ascending by this value, so this component is started after
        /// lower numbers and shut down before them.
        /// </summary>
        private readonly int startupOrder = 2;
        private event StartupErrorHandler OnStartupError;
        private event StartupMessageHandler OnStartupMessage;
        private ManualResetEvent daemonProtocolReady = new ManualResetEvent(false);

        public DaemonComponent(IAppConfigure appConfigure, IMessageBus messageBus)
        {
            this.messageBus = messageBus;
            this.appConfigure = appConfigure;
        }

        /// <summary>
        /// Any exception is reduced to its message inside a new Exception, so its original type and
        /// stack trace never reach subscribers.
        /// </summary>
        private void Startup()
        {
            try
            {
                StartupDaemon();
            }
            catch (Exception e)
            {
                ReportErrorMessage(e.Message);
            }
        }
        private void StartupDaemon()
        {
            daemonProtocolReady.Reset();           
            ReportMessage("正在启动弹幕协议服,请耐心等待...");
            var psi = new ProcessStartInfo();

            // DaemonIsRunning and ShutDown open the same mutex and exit event names given here, so
            // all these strings must stay in step.
            psi.ArgumentList.Add("--app-mutex-name=calabash.daemon.service.eca.host");
            psi.ArgumentList.Add("--exit-eventName=calabash.daemon.service.eca.exit");
            if (appConfigure.DebugModel)
            {
                psi.ArgumentList.Add("--debug=true");
            }
            psi.ArgumentList.Add("--enable-pipe=true");

            psi.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "daemon.exe");
            // Disposing the Process object only frees the handle; the daemon keeps running on its
            // own.
            Process.Start(psi)?.Dispose();
            // Startup does not wait for this. Readiness is checked every 300 ms for at most 100
            // tries, about 30 seconds. If the mutex never appears, ready stays false and nothing
            // is reported.
            Task.Run(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(300);
                    if (DaemonIsRunning)
                    {
                        _ready = true;
                        break;
                    }
                }

            });

        }

        private void ReportMessage(string message)
        {
            if (this.OnStartupMessage != null)
                OnStartupMessage(this, message);
        }

        private void ReportErrorMessage(string message)
        {
            if (this.OnStartupError != null)
                OnStartupError(this, new Exception(message));
        }


        /// <summary>
        /// 关闭进程
        /// </summary>
        private void ShutDown()
        {
            // Only when the daemon's mutex exists: signal its exit event where named events exist
            // (Windows; elsewhere the daemon ends with this process), then wait up to 10 s for
            // the mutex, which the daemon gives up on exit.
            if (Mutex.TryOpenExisting("calabash.daemon.service.eca.host", out Mutex
                                mutex))
            {
                if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting("calabash.daemon.service.eca.exit", out EventWaitHandle
                    eventWaitHandle))
                {
                    eventWaitHandle.Set();
                    eventWaitHandle.Dispose();
                }
                try
                {
                    // If the wait times out, the mutex is not owned, so ReleaseMutex throws and
                    // the empty catch absorbs it.
                    mutex.WaitOne(10000);
                    mutex.ReleaseMutex();
                }
                catch
                {

                }
                finally
                {
                    mutex.Dispose();
                    mutex.Close();
                }
            }
        }

        /// <summary>
        /// Detects the daemon by trying to create its named mutex with initial ownership. If the
        /// name is new, no process holds it, so the new mutex is released and false is returned. If
        /// the name already existed, the daemon is taken to be running.
        /// </summary>
        private bool DaemonIsRunning
        {
            get
            {
                bool mutexCreatedNew;
                var mutex = new Mutex(true, "calabash.daemon.service.eca.host", out mutexCreatedNew);

                if (mutexCreatedNew)
                {
                    mutex.ReleaseMutex();
                }

                mutex.Dispose();
                mutex.Close();

                return !mutexCreatedNew;
            }

        }

        #region IComponent
        string IComponent.Name { get { return name; } }

        int IComponent.StartupOrder { get { return startupOrder; } }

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

        void IComponent.ShutDown()
        {
            ShutDown();
        }

        void IComponent.Startup()
        {
            Startup();
        }
        #endregion
    }

}
