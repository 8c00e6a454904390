/*
 * Starts and stops every registered IComponent. Initialize builds one task per component in
 * StartupOrder, starts them all at once so they run concurrently, and reports progress as each one
 * ends. A background task then publishes ComponetInitializeCompleted, but only if no component
 * failed. Any component failure sets a shared flag, cancels the shared token and publishes
 * ComponetInitializeError. ShutDown runs in reverse StartupOrder, gives each component about one
 * second, and is skipped entirely once that flag is set.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ecommerce.Live.Assistant.Business
{
    [Inject(LifetimeType.Singleton)]
    class ComponentManger : IComponentManger
    {
        private readonly ILogger log;
        private readonly IMessageBus messageBus;
        private readonly ICalabashServiceProvider serviceProvider;

        public ComponentManger(ICalabashServiceProvider serviceProvider, ILoggerProvider loggerProvider, IMessageBus messageBus)
        {
            this.log = loggerProvider.GetLogger(this.GetType().Name);
            this.messageBus = messageBus;
            this.serviceProvider = serviceProvider;
        }
        private event IComponentManger.ProgressChangeHandler OnProgress;
        event IComponentManger.ProgressChangeHandler IComponentManger.OnProgress
        {
            add
            {
                OnProgress += value;
            }

            remove
            {
                OnProgress -= value;
            }
        }

        private event IComponentManger.StartupMessageHandler OnMessage;
        event IComponentManger.StartupMessageHandler IComponentManger.OnMessage
        {
            add
            {
                OnMessage += value;
            }

            remove
            {
                OnMessage -= value;
            }
        }
        /// <summary>
        /// Counts finished startup tasks across continuations. It is updated with Interlocked
        /// because continuations can run on several threads at once.
        /// </summary>
        private int completedTasks;
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// 组件是否启动错误
        /// </summary>
        private bool componentStartupError;


        /// <summary>
        /// The sending component is ignored; only the text reaches OnMessage subscribers.
        /// </summary>
        private void ReportStartupMessage(IComponent component, string message)
        {
            if (OnMessage != null)
                OnMessage(message);
        }

        /// <summary>
        /// Reached either through a component's own OnStartupError or through the catch around
        /// Startup. Cancelling keeps tasks that have not yet begun from running, but tasks already
        /// running carry on.
        /// </summary>
        void OnComponentStartupError(IComponent component, Exception error)
        {
            componentStartupError = true;
            cancellationTokenSource.Cancel();
            this.messageBus.Publish(new ComponetInitializeError(component.Name, error));
        }

        void IComponentManger.Initialize()
        {
            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;
            var tasks = serviceProvider.GetServices<IComponent>().OrderBy(p => p.StartupOrder).Select(p => new Task(() =>
          {
              p.OnStartupMessage += ReportStartupMessage;
              p.OnStartupError += OnComponentStartupError;
              try
              {
                  p.Startup();
              }
              catch (Exception e)
              {
                  OnComponentStartupError(p, e);
              }
          }, cancellationToken)).ToList();

            // Progress is reported as (total, done). With three components, subscribers see (3,0)
            // here, then (3,1), (3,2) and (3,3) as the tasks end in any order.
            var total = tasks.Count;
            if (OnProgress != null)
                OnProgress(total, 0);

            tasks.ForEach(p =>
            {
                // The continuation runs whether the task succeeded, failed or was cancelled, so
                // the count still reaches total after errors.
                p.ContinueWith(t =>
                {
                    Interlocked.Increment(ref completedTasks);
                    if (OnProgress != null)
                        OnProgress(total, completedTasks);
                });
                p.Start();
            });

            // The wait happens off the caller's thread, so Initialize returns as soon as all tasks
            // are started.
            Task.Run(() =>
            {
                Task.WaitAll(tasks.ToArray());
                if (!componentStartupError)
                    this.messageBus.Publish(new ComponetInitializeCompleted());

            });
        }
        void IComponentManger.ShutDown()
        {
            if (componentStartupError) return;
            var tasks = serviceProvider.GetServices<IComponent>().OrderByDescending(p => p.StartupOrder).Select(p => new Task(() =>
          {
              var task = Task.Run(() =>
              {
                  try
                  {
                      p.ShutDown();
                  }
                  catch (Exception e)
                  {
                      log.Error($"{p.Name}: {e.Message}");
                  }
              });

              // A component still busy after one second is left running while shutdown moves on.
              var timeout = 1000;
              task.Wait(timeout);
          })).ToList();

            tasks.ForEach(p =>
            {
                p.Start();
            });

            Task.WaitAll(tasks.ToArray());
        }
    }
}
