using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;

    public async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsFido2 = true;
        action.Processing = true;

        handler.StartFido2OtpTask(action, this);
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
    }
}
