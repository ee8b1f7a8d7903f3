/*
 * Presents one site's share of the driver control channel as a newline-delimited text stream.
 * Incoming driver messages for this site id are re-serialized to JSON text and queued for
 * ReadMessageAsync. Outgoing text is buffered until a newline, then parsed as JSON and sent as a
 * contract. A driver error for this site, a lost connection or Dispose cancels the shared token,
 * and every read then fails with IOException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Utility;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Unbounded, so incoming messages are never held back by slow readers.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Holds text after the last newline until the rest of the message arrives; accessed only under
    /// _writeLock.
    /// </summary>
    private string _sendBuffer = "";
    private readonly object _writeLock = new();
    private readonly string _siteId;

    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }

    private void FilterIncomingMessage(string siteId, object message)
    {
        // All channels subscribe to the same events, so messages for other sites are dropped here.
        if (siteId != _siteId) return;
        var msg = Utility.Json.Serializer.ToJson(message);
        try
        {
            _incomingMessages.Writer.TryWrite(msg);
        }
        catch (InvalidOperationException)
        {
            // May happen during shutdown when requests are still being processed in the background
        }
    }

    private void ConnectionChanged(bool connected)
    {
        // Close our incoming message reader if the connection have failed
        if (!connected)
        {
            // The token source is never reset, so once cancelled this channel stays unreadable
            // even if the connection comes back.
            _cancellationTokenSource.Cancel();
        }
    }

    private void Disconnect(string siteId)
    {
        if (siteId != _siteId) return;
        // An error for this site ends reading just as a lost connection does.
        _cancellationTokenSource.Cancel();
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // Cancellation and a completed writer both become IOException, so callers handle a
            // single exception type.
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        lock (_writeLock)
        {
            // Example: SendMessage("{\"a\":1}\n{\"b\"") sends {"a":1} and keeps {"b" buffered. The
            // recursive call with "" finds no newline and returns, and a later ":2}\n" completes
            // {"b":2}.
            _sendBuffer += message;
            // Messages are terminated using a newline. If there are more that need to be sent, add those to our buffer
            // and wait for more.
            var messageTerminationPosition = _sendBuffer.IndexOf('\n');
            if (messageTerminationPosition == -1)
            {
                return;
            }

            // We have a full message. We know evsatix-sdp only allow JSON messages so we can safely parse them to
            // properly nested JSON objects.
            var fullMessage = _sendBuffer[..messageTerminationPosition];
            _sendBuffer = _sendBuffer[(messageTerminationPosition + 1)..];
            // Invalid JSON throws out of SendMessage after that line has already been dropped from
            // the buffer.
            var document = JsonDocument.Parse(fullMessage);
            var contract = new VpnDriverControlChannelMessageContract
            {
                SiteId = _siteId,
                Message = document
            };

            // Sending while holding the lock keeps the send order equal to the buffer order. The
            // recursive call takes the same lock again on this thread, which C# lock allows.
            _vpnDriverCommunication.SendControlChannelMessage(contract);
            // The rest may hold more complete messages.
            SendMessage("");
        }
    }

    public Task SendMessageAsync(string message)
    {
        // Runs the synchronous send on the thread pool, so concurrent calls are ordered by who
        // takes the lock first.
        return Task.Run(() => SendMessage(message));
    }

    public void Dispose()
    {
        _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
        _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
        _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
        try
        {
            // Cancelling before completing the writer makes pending reads report a lost connection
            // rather than a closed channel.
            _cancellationTokenSource.Cancel();
            _incomingMessages.Writer.Complete();
        }
        catch (ThreadAbortException)
        {
        }
    }
}
