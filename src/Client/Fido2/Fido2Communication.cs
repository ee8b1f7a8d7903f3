/*
 * Runs FIDO2 registration and authentication by passing a request string to a native library and
 * returning its response string with an error code in a Fido2Result. Fido2Communication is the
 * managed face: its constructor routes native log output into the Debug log, and each async method
 * moves the blocking native call onto the thread pool. Fido2Wrapper holds the P/Invoke
 * declarations, and the status and error-code enums describe outcomes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.FIDO2;

public enum Fido2Status
{
    Inactive = 0,
    WaitingForAuthenticator = 1,
    PinRequired = 2,
    Error = 3,
    Success = 4
}

public interface IFido2Communication
{
    Task<Fido2Result> RegisterAsync(string request, System.Threading.CancellationToken token);

    Task<Fido2Result> AuthenticateAsync(string request, System.Threading.CancellationToken token);

    bool IsNull();
}

/// <summary>
/// FIDO2 communication through the native shimfido2 library (Fido2Wrapper).
/// </summary>
public class Fido2Communication : IFido2Communication
{
    /// <summary>
    /// A static field keeps this delegate reachable for the whole process, because native code may
    /// call the function pointer it was marshalled to at any later time.
    /// </summary>
    private static readonly Fido2Wrapper.LogCallback LogCallback = output => Log.Debug($"[fido2] {output}");

    public Fido2Communication(Fido2Wrapper.Fido2ShimLogLevel logLevel = Fido2Wrapper.Fido2ShimLogLevel.Level1)
    {
        // Every construction calls into the native library with the shared callback and this
        // instance's level.
        Fido2Wrapper.shim_fido2_set_log_callback(LogCallback, logLevel);
    }

    public Task<Fido2Result> RegisterAsync(string request, System.Threading.CancellationToken token)
    {
        // The token only stops the task from starting if it is already cancelled; once the task is
        // running, the token does not interrupt the native call.
        return Task.Run(() =>
        {
            var response = Fido2Wrapper.shim_fido2_register(request, out var error);
            return new Fido2Result { Response = response, Error = error };
        }, token);
    }

    public Task<Fido2Result> AuthenticateAsync(string request, System.Threading.CancellationToken token)
    {
        return Task.Run(() =>
        {
            var response = Fido2Wrapper.shim_fido2_authenticate(request, out var error);
            return new Fido2Result { Response = response, Error = error };
        }, token);
    }

    public bool IsNull() => false;
}

public static class Fido2Wrapper
{
    private const string Dllname = "shimfido2";

    [DllImport(Dllname)]
    public static extern string shim_fido2_register(string request, out Fido2Error errorCode);

    [DllImport(Dllname)]
    public static extern string shim_fido2_authenticate(string request, out Fido2Error errorCode);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    public enum Fido2ShimLogLevel
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2
    }

    [DllImport(Dllname)]
    public static extern void shim_fido2_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer,
        Fido2ShimLogLevel logLevel);
}

[Flags]
public enum Fido2ErrorCode
{
    NoError = 0,

    FidoErrTx = -1,
    FidoErrRx = -2,
    FidoErrInternal = -9,
    FidoErrInvalidParameter = 0x02,

    PinInvalid = 0x1F,

    FidoErrInvalidCredential = 0x22,
    FidoErrNoCredentials = 0x2E,
    FidoErrOperationDenied = 0x27,
    FidoErrUserActionTimeout = 0x2F,
    FidoErrNotAllowed = 0x30,

    FidoErrPinRequired = 0x36,
    FidoErrPinInvalid = 0x31,
    FidoErrPinBlocked = 0x32,
    FidoErrPinAuthInvalid = 0x33,
    FidoErrPinAuthBlocked = 0x34,

    FidoErrActionTimeout = 0x3A,

    UserCancelled = 999
}
