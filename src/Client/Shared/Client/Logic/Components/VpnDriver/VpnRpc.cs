/*
 * Runs a JSON-RPC session over a transport from the communication factory, with the given service
 * as the local target for incoming calls. Connect always builds a new session, closing any
 * existing one first, and Close tears it down. Both, and every outgoing call, run under one lock,
 * so the session is not swapped in the middle of a call. Notifications are fire-and-forget, while
 * requests block the caller until the call completes. A dropped connection is reported through
 * OnDisconnected.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Threading;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnRpc {

    public delegate void DisconnectedDelegate();

    public event DisconnectedDelegate? OnDisconnected;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly VpnDriverRpcService _service;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;

    private JsonRpc? _rpc;

    /// <summary>
    /// Guards _rpc. Monitor locks are reentrant, so Connect can call Close while it holds this
    /// lock.
    /// </summary>
    private readonly Object _threadLock;

    public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory) {
        _service = service;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _threadLock = new object();
    }

    public void Close() {
        lock (_threadLock) {
            if (_rpc == null) {
                Log.Warn("RPC not started");
                return;
            }

            // Unsubscribed before disposing, so a deliberate close is not reported as a
            // disconnect.
            _rpc.Disconnected -= RpcOnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }
    }

    public void Connect() {
        lock (_threadLock) {
            if (_rpc != null) {
                Log.Debug("RPC already started");
                Close();
                _rpc = null;
            }

            try {
                var transport = _vpnDriverCommunicationFactory.Create();
                _rpc = JsonRpcFactory.CreateJsonRpc(transport, "VpnRpc", _service);
                _rpc.Disconnected += RpcOnDisconnected;
                _rpc.StartListening();
            } catch (InvalidOperationException e) {
                // Both branches wrap failures in an IOException, so callers handle a failed start
                // as a connection error.
                throw new IOException(e.Message, e);
            } catch (Exception e) {
                throw new IOException(e.Message, e);
            }
        }
    }

    private void RpcOnDisconnected([CanBeNull] Object? sender, [CanBeNull] JsonRpcDisconnectedEventArgs e) {
        OnDisconnected?.Invoke();
    }

    public void Notification(string method, [CanBeNull] Object? parameter) {
        lock (_threadLock) {
            if (parameter == null) {
                // With no session the notification is silently dropped; otherwise the send is
                // started but not awaited.
                _rpc?.NotifyAsync(method).Forget();
            } else {
                _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
            }
        }
    }

    public void Request(string method, [CanBeNull] Object? parameters, int? timeoutMilliseconds) {
        lock (_threadLock) {
            using var serverTimeout = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
            // The same token cancels the call and bounds the wait. With no session the method
            // returns at once.
            _rpc?.InvokeWithParameterObjectAsync(method, parameters, serverTimeout.Token).Wait(serverTimeout.Token);
        }
    }

    public T? Request<T>(string method, [CanBeNull] Object? parameters) {
        lock (_threadLock) {
            using var serverTimeout = CommunicationHelper.GetTimeoutTokenSource(null);
            // Blocks on Result until the reply arrives. Unlike the void overload, this one assumes
            // Connect has run.
            return _rpc!.InvokeWithParameterObjectAsync<T>(method, parameters, serverTimeout.Token).Result;
        }
    }

}
