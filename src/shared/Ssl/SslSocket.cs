/*
 * Gives an ICommunication over a native TLS connection reached through SslWrapper and named by the
 * numeric handle _czHandle, where 0 means not connected. Connect resolves the target address,
 * derives the realm and host it passes on, and stores the handle. Send and Read are synchronous,
 * zero the buffers they handle and, on failure, log the native error, dispose the handle and throw
 * SslConnectException. The async methods throw NotSupportedException. Dispose is guarded by a lock
 * so concurrent calls disconnect a handle only once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl;

public class SslSocket : ICommunication
{
    private const int BufferSize = 16384;

    private readonly Uri? _url;
    private readonly string? _validationCertificate;
    private readonly SpaConfig? _spa;
    private readonly string? _overrideSrcIp;
    private readonly string _debugName;
    /// <summary>
    /// Passed unchanged to shim_connect, shim_write and shim_read; defaults to 10 when not given.
    /// </summary>
    private readonly int _timeout;
    /// <summary>
    /// 0 means no connection: set by a successful Connect and reset to 0 by Dispose, and Send and
    /// Read check it first.
    /// </summary>
    private uint _czHandle;

    /// <summary>
    /// Read only by LogErrorMaybe to judge how long the connection had lived when it failed.
    /// </summary>
    private DateTime _connectionTime;

    // it crashes if we dispose from two different threads; a check is not enough, we need a lock
    private readonly object _disposeLock;

    public SslSocket(
        Uri url,
        string? validationCertificate,
        SpaConfig? spa,
        string? overrideSrcIp = null,
        int? timeout = null,
        string debugName = ""
    )
    {
        _url = url;
        _validationCertificate = validationCertificate;
        _spa = spa;
        _overrideSrcIp = overrideSrcIp;
        _debugName = debugName;
        _timeout = timeout ?? 10;
        _disposeLock = new object();
    }

    public void Connect(string? ipAddress = null)
    {
        // A second Connect needs a Dispose first, which resets the handle to 0.
        if (_czHandle != 0)
        {
            Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
            throw new System.InvalidOperationException("There is already existing handle.");
        }

        var realm = "";
        var host = _url!.Host;
        // A caller-given address wins; otherwise UrlLookup returns a Uri whose Host is the first
        // resolved address, or null when resolution fails.
        var ipOrHost = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
        if (ipOrHost is null)
        {
            throw new DnsNotResolvedException("Failed to resolve hostname.");
        }

        if (ipOrHost.Contains(":"))
        {
            // IPv6 string should be wrapped in [] when connecting
            ipOrHost = $"[{ipOrHost}]";
        }
        if (ipOrHost != _url!.Host)
        {
            if (!_url.Host.Contains(":")) // not an IPv6 address
            {
                if (!IPAddress.TryParse(_url.Host, out _))
                {
                    // ipAddress is a Host (could be fqdn)
                    realm = _url.Host;
                }
            }

            host = ipOrHost;
        }

        // Remove IPv6 wrapping in [] here, SSL handles both [v6] and v6
        host = host.Replace("[", "").Replace("]", "");

        Log.Info($"Trying to connect '{realm}/{host}' with SPA key name '{_spa?.Name}'.");

        // SPA is enabled only when a SpaConfig was supplied.
        var spaMode = _spa == null ? "none" : "udp-tcp";

        _czHandle = SslWrapper.shim_connect(
            _url.Host,
            realm,
            host,
            _url.Port,
            _timeout,
            tunnel: false,
            dtls: false,
            quic: false,
            clientP12: null,
            _validationCertificate,
            spaMode: spaMode,
            spaName: _spa?.Name,
            spaKey: _spa?.Key,
            overrideSrcIp: _overrideSrcIp,
            clientVersion: null,
            connectionBrokers: null,
            out var vpnDriverError);

        // shim_connect signals failure with a 0 handle; its error code is turned into the
        // exception thrown to the caller.
        if (_czHandle == 0)
        {
            Log.Info($"{DebugInformation()} : Connection failed. {vpnDriverError.ToLogString()}");
            throw vpnDriverError.VpnErrorCode.ToException();
        }

        Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");

        _connectionTime = DateTime.Now;
    }

    public void Send(byte[] data)
    {
        if (_czHandle == 0)
        {
            Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
            throw new SslConnectException("Socket is not connected.");
        }

        if (Log.IsDumpEnabled)
        {
            var dataText = BufferAsString(data);
            Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{dataText}'");
        }
        var octetsWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
        // Wipes the caller's array once it is written, so callers must not reuse data after Send.
        // Length is unchanged, so the check below still compares against the original size.
        Array.Clear(data, 0, data.Length);
        if (octetsWritten != data.Length)
        {
            // Fetch the native error before Dispose, because Dispose sets the handle to 0.
            SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
            LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. {vpnDriverError.ToLogString()}");
            Dispose();

            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
    }

    public Task SendAsync(byte[] data)
    {
        throw new NotSupportedException("Asynchronous send is not supported.");
    }

    /// <summary>
    /// Newline and carriage return are allowed; any other control character makes the text count as
    /// binary.
    /// </summary>
    private static bool IsPrintableString(string str)
    {
        foreach (var c in str)
        {
            if (char.IsControl(c) && c != '\n' && c != '\r')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Used only for dump logging: text without control characters is logged as is, and otherwise
    /// the raw bytes are logged in Base64, so a single 0x00 byte shows as "AA==".
    /// </summary>
    private static string BufferAsString(byte[] receivedBuffer)
    {
        var str = System.Text.Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
        if (IsPrintableString(str))
        {
            return str;
        }
        return Convert.ToBase64String(receivedBuffer);
    }

    public byte[] Read(int extraTimeout = 0)
    {
        if (_czHandle == 0)
        {
            Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
            throw new SslConnectException("Socket is not connected.");
        }

        byte[] buf = new byte[BufferSize];
        // extraTimeout is added to the base timeout for this read only.
        var octetCount = SslWrapper.shim_read(_czHandle, buf, buf.Length, _timeout + extraTimeout);

        if (octetCount > 0)
        {
            var receivedBuffer = new byte[octetCount];
            Array.Copy(buf, receivedBuffer, octetCount);
            // The shared read buffer is zeroed once its contents are copied into the exact-size
            // result.
            Array.Clear(buf, 0, buf.Length);
            if (Log.IsDumpEnabled)
            {
                var dataText = BufferAsString(receivedBuffer);
                Log.Dump($"{DebugInformation()} : Read: octetCount {octetCount}, data: '{dataText}'");
            }
            return receivedBuffer;
        }

        // A result of zero or less is handled as a dead connection: log it, dispose and throw.
        SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
        LogErrorMaybe($"{DebugInformation()}: Read failed: '{vpnDriverError.ToLogString()}'");
        Dispose();

        throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
    }

    public Task<byte[]> ReadAsync()
    {
        throw new NotSupportedException("Asynchronous read is not supported.");
    }

    private string DebugInformation()
    {
        var threadId = Thread.CurrentThread.ManagedThreadId;
        // Produces, for example, "name (host:443) H7 [[12]]", with the handle and the managed
        // thread id.
        return $"{_debugName} {PrintAddress()} H{_czHandle} [[{threadId}]]";
    }

    public void Dispose()
    {
        // The lock makes the check and reset one step, so two threads can't both pass the non-zero
        // check and disconnect the same handle twice.
        lock (_disposeLock)
        {
            if (_czHandle != 0)
            {
                Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = 0;
            }
        }
    }

    private string PrintAddress()
    {
        var endPoint = "";
        if (_url != null)
        {
            endPoint += $" ({_url.Host}:{_url.Port})";
        }
        return endPoint;
    }

    private void LogErrorMaybe(string error)
    {
        // Failures more than 10 seconds after Connect are logged at Debug level; earlier ones at
        // Info. A read failing 15 s after connecting goes to Debug, one failing after 3 s goes to
        // Info.
        if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 10)))
        {
            // a bit arbitrary, but after 10 seconds it's almost guaranteed he connection
            // died by timeout. We don't want to make such errors visible unless the debug
            // is enabled. We keep the minimum level to avoid loosing them
            Log.Debug(error);
        }
        else
        {
            Log.Info(error);
        }
    }
}
