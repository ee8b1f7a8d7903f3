/*
 * Wraps a plain TCP socket as an ICommunication. The object is built either around a socket the
 * caller supplies, or from a Uri, in which case it creates an IPv4 socket that Connect(string?)
 * aims at the Uri's port. Connect waits for the connection for at most the timeout. Send,
 * SendAsync, Read and ReadAsync each move one buffer. Any socket error, short write or zero-length
 * read goes through ConnectionLost, which disposes the socket, so the instance can't be used after
 * a failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Extensions;
using Shared.Utility.Url;
using Log = Shared.Debug.Log;

namespace Shared.Ssl;

/// <summary>
/// Handle read and write on a TCP socket
/// </summary>
public class SocketCommunication : ICommunication
{
    /// <summary>
    /// Upper bound on the bytes returned by one Read or ReadAsync call; a larger incoming message
    /// needs several reads.
    /// </summary>
    private const int BufferSize = 16384;

    private readonly string _debugName;
    private readonly Uri? _url;
    private Socket? _socket;
    /// <summary>
    /// Milliseconds. Used for the connect wait, SendTimeout and the base ReceiveTimeout; the
    /// two-argument constructor leaves it at 0.
    /// </summary>
    private readonly int _timeout;

    public SocketCommunication(Socket socket, string debugName)
    {
        _socket = socket;
        _debugName = debugName;
    }

    public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
    {
        // The timeout arrives in seconds; a null timeout makes the product null and selects 10000
        // ms, while 5 gives 5000 ms.
        _timeout = (timeout * 1000) ?? 10000;
    }

    public SocketCommunication(Uri url, int? timeout, string debugName)
    {
        _url = url;
        _timeout = (timeout * 1000) ?? 10000;

        _socket = new Socket(
            addressFamily: AddressFamily.InterNetwork,
            socketType: SocketType.Stream,
            protocolType: ProtocolType.Tcp)
        {
            SendTimeout = _timeout,
        };
        _debugName = debugName;
    }

    public void Connect(string? ipAddress = null)
    {
        // Relies on _url, so it only works on instances built from a Uri; an explicit ipAddress
        // replaces the Uri host but the port still comes from the Uri.
        Connect(new DnsEndPoint(ipAddress ?? _url!.Host, _url!.Port));
    }

    public void Connect(EndPoint endPoint)
    {
        if (_socket == null)
        {
            throw new IOException("No socket?");
        }

        if (_socket.Connected)
        {
            throw new System.InvalidOperationException("There is already existing handle.");
        }

        IAsyncResult connectResult;
        if (endPoint is DnsEndPoint dnsEndPoint)
        {
            connectResult = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
        }
        else
        {
            connectResult = _socket.BeginConnect(endPoint, null, null);
        }

        // Blocks up to _timeout ms; false means the connect has not finished in time.
        var timeoutCheck = connectResult.AsyncWaitHandle.WaitOne(_timeout);

        try
        {
            if (!timeoutCheck)
            {
                // ends the pending connect, so EndConnect returns at once
                _socket.Close();
            }

            // Completes the connect and rethrows its error; after the Close above it throws, so a
            // timeout also ends in the catch.
            _socket.EndConnect(connectResult);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            Log.Debug($"Connect [{_debugName}] Exception: {e.Message}");
            // Treat every caught connect error like a timeout, so callers see a single IOException
            // for all connect failures.
            timeoutCheck = false;
        }

        if (!timeoutCheck)
        {
            Log.Debug($"Connect [{_debugName}]: Connection failed.");
            throw new IOException($"Connection failed.");
        }
    }

    public void Dispose()
    {
        if (_socket != null)
        {
            try
            {
                // Shutdown can throw, for example on a socket that never connected; that must not
                // stop the Close below.
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // ignored
            }
            _socket.Close();
            // Clearing the field makes later CheckConnected calls throw and makes repeat Dispose
            // calls do nothing.
            _socket = null;
        }
    }

    private void CheckConnected()
    {
        if (_socket == null || !_socket.Connected)
        {
            throw new IOException($"Socket is not connected.");
        }
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw ConnectionLost(...)"; the socket is
    /// already disposed when the exception reaches them.
    /// </summary>
    private IOException ConnectionLost(string message)
    {
        Dispose();
        Log.Debug($"Send [{_debugName}]: Connection died. {message}");
        return new IOException($"Connection lost.");
    }

    public async Task SendAsync(byte[] data)
    {
        CheckConnected();

        try
        {
            var octetsWritten = await _socket!.SendAsync(new ArraySegment<byte>(data), SocketFlags.None);

            // A send that accepts fewer bytes than the whole array counts as a lost connection; no
            // partial resend is tried.
            if (octetsWritten != data!.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public void Send(byte[] data)
    {
        CheckConnected();

        try
        {
            var octetsWritten = _socket!.Send(data);

            if (octetsWritten != data.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        CheckConnected();

        try
        {
            var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);

            var octetsRead = await _socket!.ReceiveAsync(bufferSegment, SocketFlags.None);

            // A zero-byte receive means the peer closed the connection.
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }

            // Trims to what arrived, so 100 bytes read yields a 100-byte array, not 16384.
            var subset = bufferSegment.Slice(0, octetsRead);

            return subset.ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        CheckConnected();

        var buffer = new ArraySegment<byte>(new byte[BufferSize]);

        try
        {
            // Set on every call, so extraTimeout only lengthens this read. A timeout makes Receive
            // throw SocketException, which disposes the socket like any other error.
            _socket!.ReceiveTimeout = _timeout + extraTimeout;
            var octetsRead = _socket.Receive(buffer);

            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }

            var subset = buffer.Slice(0, octetsRead);

            return subset.ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }
}
