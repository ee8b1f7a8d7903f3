/*
 * Seed contract that prepares an OTP action with its handler and fills in defaults for onboarding.
 */
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public interface IOtpSeed
{
    Task InitializeActionAsync(OtpAction action, OtpRemedyHandler handler);

    void DefaultActionData(OnBoardingOtpAction action);
}
