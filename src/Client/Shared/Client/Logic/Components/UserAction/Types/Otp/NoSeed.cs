using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class NoSeed(string inputType) : IOtpSeed
{
    private readonly string _inputType = inputType;

    public async Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler)
    {
        action.InputType = _inputType;
        await handler.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = _inputType;
    }
}
