/*
 * Wraps a VpnRpc connection to the VPN driver in both directions. Outgoing calls go through
 * SendRequest or SendNotification. These turn transport failures into a Disconnected status plus
 * an IOException. Incoming driver calls reach VpnDriverRpcService, which calls the public Handle
 * methods here, and those raise the matching events. When shim_mum_enable succeeds in the
 * constructor, deploy, undeploy and every disconnect path also add or remove the shim mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Vpn;
using StreamJsonRpc;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    /// <summary>
    /// Set only in the constructor, when shim_mum_enable returns OK; while false, both mapping
    /// helpers do nothing.
    /// </summary>
    private readonly bool _isMultiClient;
    private readonly VpnRpc _rpc;

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event CommunicationStatusChangedDelegate? OnStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
    public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

    public delegate void PauseOrResumeDelegate(bool pause);
    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        // The service holds this instance so that driver calls dispatched by VpnRpc come back into
        // the Handle methods below.
        var rpcService = new VpnDriverRpcService(this);
        _rpc = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
        // A disconnect seen by the transport takes the same path as a local failure: Disconnected
        // status, then mapping removal.
        _rpc.OnDisconnected += HandleDisconnect;

        // A NO_DLL result leaves the flag false with no log; any other non-OK result is logged as
        // a warning and also leaves mapping disabled.
        var result = SslWrapper.shim_mum_enable();
        if (result == SslWrapper.ShimMumResult.OK)
        {
            _isMultiClient = true;
            Log.Info("Multi-user mode enabled");
        }
        else if (result != SslWrapper.ShimMumResult.NO_DLL)
        {
            Log.Warn($"Multi-user install found, but filter failed to load, error={result}");
        }
    }

    public void HandlePauseResume(bool pause)
    {
        var name = pause ? "Pause" : "Resume";
        Log.Info($"'{name}' received from the driver.");
        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    public void Connect()
    {
        _rpc.Connect();
        // Connected is reported before hello is sent. If hello fails, SendNotification has already
        // reported Disconnected, but HandleHello only logs, so Connect itself returns normally.
        SetStatus(VpnDriverCommunicationStatus.Connected);

        HandleHello();
    }

    private void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    private void MumAddMapping(string? ip)
    {
        if (_isMultiClient && ip != null)
        {
            Log.Info($"Adding multi-user mapping for {ip}");
            SslWrapper.shim_mum_add_mapping(ip);
        }
    }

    public void Close()
    {
        // Listeners see Disconnected before the transport is closed.
        HandleDisconnect();
        _rpc.Close();
        MumRemoveMapping();
    }

    public void Deploy(SiteConfig siteConfig)
    {
        Log.Trace("deploy");
        // Deploy is a request, so a driver-side error is thrown as RpcException and the mapping is
        // not added. The mapping uses the first site's allocated IPv4 and is skipped when that is
        // null.
        SendRequest("deploy", siteConfig);
        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public void UnDeploy()
    {
        Log.Trace("undeploy");
        // Sent as a notification, so no reply is awaited; the mapping is removed right after
        // sending.
        SendNotification("undeploy", null);
        MumRemoveMapping();
    }

    public void Disconnect(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect");
        SendNotification("disconnect", disconnectedGateway);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Trace("setloglevel");
        var name = logLevel.ToString();
        // The level is sent by its enum name, and 0 from the driver means success. A remote error
        // makes the generic SendRequest raise OnError and return default, which is 0, so that case
        // does not throw here.
        var status = SendRequest<int>("setloglevel", name);
        if (status != 0)
        {
            throw new OperationFailedException("Couldn't set loglevel");
        }
    }

    public void LogExtraInfo()
    {
        Log.Trace("log-extra-info");
        try
        {
            // Uses a 1000 ms timeout. Any failure is only logged, although a transport failure has
            // already marked the link Disconnected.
            SendRequest("log-extra-info", null, 1000);
        }
        catch (Exception)
        {
            Log.Warn("Failed to request logging of extra information.");
        }
    }

    private void HandleDisconnect()
    {
        SetStatus(VpnDriverCommunicationStatus.Disconnected);
        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status)
    {
        NotifyOnStatusChanged(status);
    }

    private void SendNotification(string method, object? parameter)
    {
        // Only IOException, TaskCanceledException and AggregateException count as a lost link;
        // other exceptions pass through unchanged. The new IOException carries only the original
        // message.
        try
        {
            _rpc.Notification(method, parameter);
        }
        catch (Exception e) when (
            e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
    {
        try
        {
            _rpc.Request(method, parameters, timeoutMilliseconds);
        }
        catch (AggregateException e) when (e.InnerException is RemoteInvocationException rie)
        {
            // The remote error arrives wrapped in an AggregateException. It is raised as OnError
            // first, then rethrown with the same code and message.
            HandleError((VpnErrorCode)rie.ErrorCode, rie.Message);

            // We need to map StreamJsonRpc exceptions to our Rpc exceptions.
            throw new RpcException(new RpcError { Code = rie.ErrorCode, Message = rie.Message });
        }
        catch (Exception e) when (
            e is IOException or TaskCanceledException or AggregateException)
        {
            // Unlike the other two helpers, this one also closes the RPC connection. An
            // AggregateException whose inner exception is not a RemoteInvocationException lands
            // here too.
            _rpc?.Close();
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    private T? SendRequest<T>(string method, params object?[]? parameters)
    {
        try
        {
            return _rpc.Request<T>(method, parameters);
        }
        catch (RemoteInvocationException rie)
        {
            // In the typed request, remote errors arrive unwrapped and produce default(T) instead
            // of an exception.
            HandleError((VpnErrorCode)rie.ErrorCode, rie.Message);
            return default;
        }
        catch (Exception e) when (
            e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    public void HandleOnLogDelegate(string logMessage)
    {
        Log.Debug($"Log:{logMessage}");
    }

    public void HandleError(VpnErrorCode vpnErrorCode, string message)
    {
        OnError?.Invoke(vpnErrorCode, message);
    }

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
    {
        // The sites are serialized only when debug logging is on.
        if (Log.IsDebugEnabled) Log.Debug($"OnStatus: '{Utility.Json.Serializer.ToJson(sites)}'");
        var siteStatuses = new Sites.Types.Sites(sites);
        NotifyOnSiteStatusesChanged(siteStatuses, ip4, ip6);
    }

    public void SendToMessage(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled) Log.Trace($"'{Utility.Json.Serializer.ToJson(contract)}'");
        // Every outgoing send-to contract carries the same fixed id, replacing whatever the caller
        // set.
        contract.Id = "staticid";
        SendNotification("send-to", contract);
    }

    public void HandleOnSendToMessage(string id, string siteId, object? message)
    {
        if (Log.IsDebugEnabled) Log.Debug($"'{id}', '{siteId}', '{Utility.Json.Serializer.ToJson(message)}'");
        // The id is only logged; subscribers get the site id and the message.
        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");
        OnSendToErrorReceived?.Invoke(siteId);
    }

    public void HandleHello()
    {
        try
        {
            // Runs both after Connect and when the driver itself sends hello.
            SendNotification("hello", null);
        }
        catch (IOException e)
        {
            Log.Warn($"Unable to send notification '{e.Message}'");
        }
    }

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
    {
        OnStatusChanged?.Invoke(status);
    }
}
