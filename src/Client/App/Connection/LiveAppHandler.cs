/*
 * Keeps at most one UI connection open and can shut the service down when that connection is lost.
 * CreateLiveApp rejects a second connection, cancels any pending shutdown timer, builds an
 * EmpowerLiveApp through the factory, hooks its disconnect event and starts it. When it
 * disconnects, TearDownLiveApp clears the slot only if it still holds that app. When quitting on
 * loss is enabled, it then arms a one-shot 10-second timer that calls the shutdown callback unless
 * a new connection cancels it first. _lock guards the connection and timer fields, and _disposing
 * turns teardown into a no-op during disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection
{
    // empower connection
    public class LiveAppHandler
    {
        public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown)
        {
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _quitOnConnectionLost = quitOnConnectionLost;
            _requestShutdown = requestShutdown;
            _lock = new object();
        }

        /// <summary>
        /// _disposing is set before the connection is disposed, so the disconnect callback that
        /// disposal raises returns early: it neither arms a shutdown timer nor disposes the app a
        /// second time.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            _disposing = true;
            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }




        /// <summary>
        /// Creates a Live App avoiding to reconnect when reconnecting
        /// If reconnect is lost for 10 seconds, the service will be stopped
        /// Communication instance must be disposed by the caller
        /// </summary>
        /// <param name="communication"></param>
        /// <returns></returns>
        public IDisposable CreateLiveApp(ITextMessageCommunication communication)
        {
            lock (_lock)
            {
                // The caller gets null rather than an exception and still owns the communication
                // instance.
                if (_connection != null)
                {
                    Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                    return null;
                }
                // Cancelling the pending timer here lets a UI that reconnects within the 10
                // seconds keep the service alive.
                _delayTimer?.Dispose();
                _delayTimer = null;

                var liveApp = _empowerLiveAppFactory.Create(communication);
                // StartLiveAppConnection takes _lock again. C# locks are reentrant, so the nested
                // lock on the same thread does not block.
                StartLiveAppConnection(liveApp);
                return liveApp;
            }
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_lock)
            {
                _connection = liveApp;
            }

            StartConnectionWorker(liveApp);

            Log.Info("UI has connected to service.");
        }

        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            // The handler is attached before Start, so a disconnect that happens as soon as
            // listening begins is still seen.
            liveApp.OnDisconnect += () =>
            {
                Log.Info("UI connection has disconnected.");
                TearDownLiveApp(liveApp);
            };
            liveApp.Start();
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            bool ourConnection = false;
            if (!_disposing)
            {
                lock (_lock)
                {
                    // Only the currently registered app may clear the slot. A late disconnect from
                    // an older app cannot remove a newer connection or start a shutdown.
                    if (_connection == liveApp)
                    {
                        // cleanup always except when we are being disposed
                        _connection = null;
                        ourConnection = true;
                    }
                }
            }

            if (_disposing)
            {
                // don't do anything, just try to exit quickly
                return;
            }

            if (!ourConnection)
            {
                return;
            }

            if (_quitOnConnectionLost)
            {
                DelayedShutdown();
            }

            if (!_disposing)
            {
                // The app is disposed only after it has been removed from _connection, so no other
                // path can still hand it out.
                liveApp.Dispose();
            }
        }

        /// <summary>
        /// With no connection this returns a completed false task rather than waiting for the
        /// timeout.
        /// </summary>
        public Task<bool> PingAsync(int timeoutMilliseconds)
        {
            var connection = FetchConnection();
            if (connection != null)
            {
                return connection.PingAsync(timeoutMilliseconds);
            }
            else
            {
                Log.Debug("Ping requested but no UI connection is available.");
                return Task.FromResult(false);
            }
        }

        private void DelayedShutdown()
        {
            Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");

            lock (_lock)
            {
                // Due time 10000 ms with period -1 makes the timer fire exactly once. The callback
                // runs on a thread-pool thread.
                _delayTimer = new Timer(_ =>
                {
                    Log.Info("Shutting down the service because the UI connection is lost.");
                    _requestShutdown();
                }, null, 10000, -1);
            }
        }

        // need this if disposing to avoid a deadlock
        private EmpowerLiveApp FetchConnection()
        {
            lock (_lock)
            {
                return _connection;
            }
        }

        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly bool _quitOnConnectionLost;
        private readonly Action _requestShutdown;
        /// <summary>
        /// Read without the lock in TearDownLiveApp; it is only ever set to true.
        /// </summary>
        private bool _disposing;
        private Timer _delayTimer;
        private EmpowerLiveApp _connection;
        private readonly object _lock;
    }
}
