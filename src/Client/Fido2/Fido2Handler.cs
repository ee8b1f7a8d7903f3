using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.FIDO2;

/// <summary>
/// Drives a FIDO2 registration or assertion over <see cref="IFido2Communication"/>: PIN, status, result, cancel.
/// The native functions take no PIN parameter, so the request handed to the communication is the JSON
/// <c>{"challenge": "...", "pin": "..."}</c> (pin omitted while none is known); the result is the authenticator
/// response string that goes back to the controller as the OTP.
/// </summary>
public class Fido2Handler
{
    private readonly IFido2Communication _communication;
    private readonly object _lock = new();
    private CancellationTokenSource _cancellation;
    private FIDO2Otp _request;
    private string _pin;
    private bool _canceled;

    public event Func<Task> OnStateChangeAsync;

    public Fido2Status Status { get; private set; } = Fido2Status.Inactive;

    public string Result { get; private set; }

    public (string message, bool notSupported) Error { get; private set; }

    /// <summary>
    /// PIN of the authenticator. Setting it while a PIN is required repeats the operation with the PIN.
    /// </summary>
    public string Pin
    {
        get => _pin;
        set
        {
            _pin = value;
            if (Status == Fido2Status.PinRequired && !string.IsNullOrEmpty(value) && _request != null)
            {
                _ = RunAsync(_request);
            }
        }
    }

    public Fido2Handler(IFido2Communication communication)
    {
        _communication = communication;
    }

    public bool IsNull() => _communication.IsNull();

    public bool IsCanceled() => _canceled;

    public bool IsActive() => Status == Fido2Status.WaitingForAuthenticator;

    public async Task InitiateAsync(FIDO2Otp request)
    {
        _request = request;
        _canceled = false;
        Result = null;
        await RunAsync(request).ConfigureAwait(false);
    }

    public void Cancel()
    {
        Log.Info("Cancelling FIDO2 operation.");
        _canceled = true;
        CancelRunning();
        Status = Fido2Status.Inactive;
    }

    public Task ResetAsync()
    {
        CancelRunning();
        _request = null;
        _pin = null;
        _canceled = false;
        Result = null;
        Error = (null, false);
        Status = Fido2Status.Inactive;
        return Task.CompletedTask;
    }

    public async Task CleanUpAsync()
    {
        await ResetAsync().ConfigureAwait(false);
        OnStateChangeAsync = null;
    }

    private void CancelRunning()
    {
        lock (_lock)
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    private async Task RunAsync(FIDO2Otp request)
    {
        CancellationToken token;
        lock (_lock)
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            token = _cancellation.Token;
        }

        Error = (null, false);
        await SetStatusAsync(Fido2Status.WaitingForAuthenticator).ConfigureAwait(false);

        var requestJson = CreateRequest(request.Challenge, _pin);
        _ = Task.Run(async () =>
        {
            Fido2Result result;
            try
            {
                result = request.IsRegistrationFlow
                    ? await _communication.RegisterAsync(requestJson, token).ConfigureAwait(false)
                    : await _communication.AuthenticateAsync(requestJson, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
            {
                Log.Warn($"FIDO2 is not supported: {e.Message}");
                Error = (DisplayMessages.FIDO2UnsupportedPlatform, true);
                await SetStatusAsync(Fido2Status.Error, token).ConfigureAwait(false);
                return;
            }
            catch (Exception e)
            {
                Log.Error($"FIDO2 operation failed: {e}");
                Error = (DisplayMessages.FIDO2InternalError, false);
                await SetStatusAsync(Fido2Status.Error, token).ConfigureAwait(false);
                return;
            }

            await HandleResultAsync(result, token).ConfigureAwait(false);
        }, CancellationToken.None);
    }

    private async Task HandleResultAsync(Fido2Result result, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        var code = result?.Error.Code ?? Fido2ErrorCode.FidoErrInternal;
        Log.Info($"FIDO2 operation finished with '{code}'.");
        switch (code)
        {
            case Fido2ErrorCode.NoError when !string.IsNullOrEmpty(result.Response):
                Result = result.Response;
                Error = (null, false);
                await SetStatusAsync(Fido2Status.Success, token).ConfigureAwait(false);
                return;
            case Fido2ErrorCode.FidoErrPinRequired:
                _pin = null;
                Error = (null, false);
                await SetStatusAsync(Fido2Status.PinRequired, token).ConfigureAwait(false);
                return;
            case Fido2ErrorCode.PinInvalid:
            case Fido2ErrorCode.FidoErrPinInvalid:
            case Fido2ErrorCode.FidoErrPinAuthInvalid:
                _pin = null;
                Error = (DisplayMessages.FIDO2InvalidPinError, false);
                await SetStatusAsync(Fido2Status.PinRequired, token).ConfigureAwait(false);
                return;
            case Fido2ErrorCode.FidoErrPinBlocked:
            case Fido2ErrorCode.FidoErrPinAuthBlocked:
                Error = (DisplayMessages.FIDO2PinBlocked, false);
                break;
            case Fido2ErrorCode.FidoErrInvalidCredential:
            case Fido2ErrorCode.FidoErrNoCredentials:
                Error = (DisplayMessages.FIDO2IncorrectKeyError, false);
                break;
            case Fido2ErrorCode.UserCancelled:
            case Fido2ErrorCode.FidoErrOperationDenied:
            case Fido2ErrorCode.FidoErrNotAllowed:
            case Fido2ErrorCode.FidoErrUserActionTimeout:
            case Fido2ErrorCode.FidoErrActionTimeout:
                Error = (DisplayMessages.FIDO2UserCancelled, false);
                break;
            default:
                Error = (DisplayMessages.FIDO2InternalError, false);
                break;
        }

        await SetStatusAsync(Fido2Status.Error, token).ConfigureAwait(false);
    }

    private async Task SetStatusAsync(Fido2Status status, CancellationToken token = default)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        Status = status;
        await AsyncEvent.InvokeAsync(OnStateChangeAsync).ConfigureAwait(false);
    }

    private static string CreateRequest(string challenge, string pin)
    {
        return string.IsNullOrEmpty(pin)
            ? JsonSerializer.Serialize(new { challenge })
            : JsonSerializer.Serialize(new { challenge, pin });
    }
}
