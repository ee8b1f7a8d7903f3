/*
 * Extends ApplicationContext with a service listener that can shut the business logic down.
 * RunUntilExit starts the business logic, then creates and starts the listener, then waits until
 * the logic task ends. Each listener's OnShutdown is wired to ShutdownBusinessLogic. Every
 * replacement or disposal unhooks that handler before disposing the old listener.
 * RestartServiceListenerIfNeededAsync creates a listener when there is none; otherwise it pings
 * the existing one, raises OnServiceListenerReady on success, and restarts it after repeated
 * failures.
 */
using System;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Shared.Client.App {
    public class App : ApplicationContext
    {
        /// <summary>
        /// Because this constant is false, EvaluateIfRelease invokes func on every call; setting it
        /// to true makes it return default without calling func.
        /// </summary>
        const bool _isDebug = false;
        public const bool DefaultQuitOnConnectionLost = true;

        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;
        public event Action OnServiceListenerReady;

        public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) : base(logicFactory)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }

        public static void RegisterAppExceptionHandler()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The handler only logs the exception as fatal and does nothing to keep the process
            // alive.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler((object _, UnhandledExceptionEventArgs args) =>
            {
                var e = (Exception)args.ExceptionObject;
                Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{e}"));
            });
        }

        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            if(_isDebug)
            {
                return default;
            }
            return func();
        }
        
        public override async ValueTask DisposeAsync()
        {
            if (_serviceListener != null)
            {
                // Unsubscribing before Dispose means the discarded listener no longer references
                // this App and can no longer trigger ShutdownBusinessLogic.
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
                _serviceListener = null;
            }
            
            // The listener is released first, and then the base class shuts down and disposes the
            // business logic.
            await base.DisposeAsync().ConfigureAwait(false);
        }

        public async Task RestartServiceListenerIfNeededAsync()
        {
            if (_serviceListener == null)
            {
                RestartServiceListener();
                return;
            }

            // A failed ping has already restarted the listener inside CheckServiceListenerAsync,
            // so the ready event is raised only when the existing listener answered. A freshly
            // created listener never raises it here.
            bool isServiceListening = await CheckServiceListenerAsync().ConfigureAwait(false);
            if (isServiceListening)
            {
                OnServiceListenerReady?.Invoke();
            }

        }
        
         private async Task<bool> CheckServiceListenerAsync()
         {
             // Makes up to three pings with a one-second delay between them but none after the
             // last, so a dead listener costs three ping timeouts plus two seconds before the
             // restart.
             for (var attempt = 0; attempt < 3; attempt++)
             {
                 var pingSucceeded = await _serviceListener.PingAsync(1000);
                 if (pingSucceeded)
                 {
                     return true;
                 }
                 if (attempt < 2)
                 {
                     await Task.Delay(1000);
                 }
             }
             
             Log.Warn("Failed to ping UI - restarting service listener");

             RestartServiceListener();
             
             return false;
         }

         public void RestartServiceListener()
         {
             if (_serviceListener != null)
             {
                 _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                 _serviceListener.Dispose();
             }
             // The old listener is disposed before the field is replaced, so only one listener
             // exists at a time.
             _serviceListener = _serviceListenerFactory.CreateServiceListener();
             _serviceListener.OnShutdown += ShutdownBusinessLogic;
             _serviceListener.Start();
         }

        public async Task RunUntilExit()
        {
            // Start thread to receive service messages like auth or posture data
            await StartBusinessLogic().ConfigureAwait(false);
            // The listener is created only after StartBusinessLogic has awaited readiness, so no
            // OnShutdown can arrive before the business logic is set up.
            RestartServiceListener();
            
            // Returns once the business logic's StartAsync task completes.
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }
}
