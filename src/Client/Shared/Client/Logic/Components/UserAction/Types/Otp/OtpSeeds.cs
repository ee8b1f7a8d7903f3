/*
 * Seeds describe how an OTP action is set up. Each copies its data into an OtpAction, and push and
 * RADIUS seeds then ask the handler for user input. DefaultActionData fills an onboarding action
 * instead.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public abstract class OtpSeedWithTimeout : IOtpSeed
{
    public int Timeout { get; protected set; }

    public abstract Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler);

    public abstract void DefaultActionData(OnBoardingOtpAction action);
}

public class PushOtp : OtpSeedWithTimeout
{
    public bool SendPassword { get; }

    public PushOtp(bool sendPassword, int timeout)
    {
        SendPassword = sendPassword;
        Timeout = timeout;
    }

    /// <summary>
    /// Processing is set and the OTP task is started before input is requested, so the action
    /// enters the pending list already marked busy.
    /// </summary>
    public override async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.Timeout = Timeout;
        action.SendPassword = SendPassword;
        action.IsPush = true;
        action.Processing = true;

        handler.StartOtpTask(action);

        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Leaves the onboarding action unchanged.
    /// </summary>
    public override void DefaultActionData(OnBoardingOtpAction action) {}
}

public class RadiusChallenge : OtpSeedWithTimeout
{
    public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

    private string ResponseMessage { get; }

    public string State { get; }

    public string InputType { get; }

    public RadiusChallenge(string responseMessage, string state, int timeout, string inputType)
    {
        ResponseMessage = responseMessage;
        State = state;
        Timeout = timeout;
        InputType = inputType;
    }

    public override async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.RadiusState = State;
        action.Timeout = Timeout;
        action.InputType = InputType;

        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public override void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }

    public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
    {
        // Line endings become <br/>; "\r\n" is replaced first, so "a\r\nb" gives "a<br/>b" rather
        // than two breaks. A non-RADIUS seed or a missing response message turns the placeholder
        // into an empty string, and a null message returns null.
        return message?.Replace(RadiusMessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
    }
}

public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    /// <summary>
    /// Only copies the values; unlike the other seeds, it does not request input.
    /// </summary>
    public Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.Secret = secret;
        action.Barcode = barcode;
        action.OtpUrl = otpAuthUrl;
        action.InputType = inputType;
        return Task.CompletedTask;
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        // A null or empty secret leaves all four fields untouched.
        if (!string.IsNullOrEmpty(secret))
        {
            action.Secret = secret;
            action.Barcode = barcode;
            action.OtpAuthUrl = otpAuthUrl;
            action.InputType = inputType;
        }
    }
}
