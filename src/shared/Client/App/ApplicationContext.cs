/*
 * Creates the business logic from the factory and manages its run and shutdown. StartBusinessLogic
 * waits for readiness and logs user, version, OS, runtime and host details. It then registers the
 * native SSL and FIDO2 shim log callbacks and starts StartAsync on the thread pool, keeping the
 * task. WaitForBusinessLogicThreadAsync awaits that task, so it must come after StartBusinessLogic
 * to wait for anything. Shutdown happens through ShutdownBusinessLogic or through DisposeAsync,
 * which shuts down and then disposes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App
{
    public class ApplicationContext : IAsyncDisposable
    {
        private readonly BusinessLogic _businessLogic;
        private readonly Os _osInformation;
        
        // Static so that pointer and callback never get garbage collected
        static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
        /// <summary>
        /// Both delegates wrap the same LogFunction, and each registration passes these same
        /// instances.
        /// </summary>
        static readonly FIDO2.Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

        private Task _businessLogicTask;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
        {
            _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
            _osInformation = logicFactory.OsInformation;
        }
        
        public virtual async ValueTask DisposeAsync()
        {
            // Guards against a factory that returned null; ShutdownBusinessLogic uses the
            // null-conditional call for the same case.
            if (_businessLogic == null)
            {
                return;
            }

            // Signals the logic to stop before its resources are released.
            _businessLogic.Shutdown();
            await _businessLogic.DisposeAsync().ConfigureAwait(false);
        }
        
        protected void ShutdownBusinessLogic()
        {
            Log.Debug($"Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected async Task StartBusinessLogic()
        {
            // Wait until everything important is initialized
            await _businessLogic.WaitForReady();
            Log.Info("Process starting.");
            Log.Info($"Running as user '{Environment.UserName}'.");

            var clientVersion = ApplicationVersion.Current()?.Version;
            Log.Info("Client Version: " + clientVersion);
            Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
            Log.Info($"Runtime Version: {Environment.Version}");
            Log.Info($"Hostname: {Environment.MachineName}");
            Log.Info($"DNS Hostname: {Dns.GetHostName()}");
            
            SetShimLogging();

            Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");
            // Task.Run returns immediately, so this method does not wait for StartAsync; its
            // completion is observed only through WaitForBusinessLogicThreadAsync.
            _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
            Log.Debug($"BusinessLogic Thread ended");
        }

        private static void SetShimLogging()
        {
            // Shim callbacks are registered only when Log.Level is not greater than LogLevel.Info;
            // otherwise the native libraries get no callback.
            if (Log.Level > LogLevel.Info) return;
            
            SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
            Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
        }

        private static void LogFunction(string text)
        {
            // Native shim output is tagged and quoted so it can be told apart from managed log
            // lines.
            Log.Debug($"SHIM: '{text}'");
        }
        
        protected async Task WaitForBusinessLogicThreadAsync()
        {
            Log.Debug($"Waiting for logic thread to end");
            // Null when StartBusinessLogic has not reached Task.Run, and then there is nothing to
            // wait for.
            if (_businessLogicTask == null)
            {
                return;
            }
            await _businessLogicTask.ConfigureAwait(false);
            Log.Debug($"Logic thread ended");
        }
    }
}
