/*
 * Opens a communication server and gives every incoming connection its own JSON-RPC endpoint,
 * backed by a service object the factory makes new for that connection.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Interfaces;

namespace Shared.Service;

public class ServiceListener : IDisposable
{
    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
    private readonly string? _workingDirectory;

    private ICommunicationServer? _communicationServer;

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        IJsonRpcServiceOnConnectionFactory serviceFactory, string? workingDirectory = null)
    {
        _communicationServerFactory = communicationServerFactory;
        _serviceFactory = serviceFactory;
        _workingDirectory = workingDirectory;
    }

    public void Dispose()
    {
        _communicationServer?.Dispose();
    }

    public void Start()
    {
        // Start must run before Dispose can release anything, because the server exists only from
        // here on.
        _communicationServer = _communicationServerFactory.Create(_workingDirectory, true);
        _communicationServer.OnConnectionOpen += OnConnectionOpen;
        _communicationServer.Start();
    }

    private void OnConnectionOpen(ICommunication communication)
    {
        // Incoming data is wrapped as text-line messages before it reaches JSON-RPC.
        var messageCommunication = new Base.Stream.TextLineStreamToMessageCommunication(communication);
        var service = _serviceFactory.CreateService();
        var rpc = JsonRpcFactory.CreateJsonRpc(messageCommunication, "HeadlessRpc", service);

        // Each connection's JSON-RPC instance disposes itself on disconnect; the listener keeps no
        // reference to it.
        rpc.Disconnected += (sender, e) => rpc.Dispose();

        rpc.StartListening();
    }
}
