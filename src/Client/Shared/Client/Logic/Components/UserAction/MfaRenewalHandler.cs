/*
 * Handles MFA renewal by OTP on top of the OTP remedy flow. A renewal consumable first retries a
 * cached OTP, unless the seed is a push OTP; if that is accepted, the done callback gets the
 * response and nothing is shown. Otherwise the consumable's callbacks are kept in fields and a
 * fullscreen, prioritized OTP action is requested. Starting that action initializes the
 * on-boarding seed, and each submitted OTP is validated against that seed. Errors turn into
 * new-credential requests, collective failover or user-facing error messages.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

public class MfaRenewalHandler : OtpRemedyHandler {

    /// <summary>
    /// Seed from the latest initialization; both validation paths use it, and CleanUp clears it.
    /// </summary>
    private IOtpSeed? _renewalOtpSeed;
    private Func<PostAuthenticationResponse, Task>? _renewalDoneAsync;
    private Action? _needNewCredentials;
    private Action? _logoutOnInitializeFailed;
    private Func<Task>? _triggerCollectiveFailoverAsync;
    /// <summary>
    /// Holds the last submitted OTP. It survives when validation returns early or throws, because
    /// only a completed validation and a successful reuse call CleanUp.
    /// </summary>
    private string? _cachedOtp;

    public MfaRenewalHandler(UserActionLifeCycleLogic logic)
        : base(logic) {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props) {
        if (action is RenewalMfaConsumable renewal) {
            // Set before the reuse attempt because TryValidateCachedOtpAsync reports success
            // through this callback.
            _renewalDoneAsync = renewal.DoneAsync;

            if (_cachedOtp != null && _renewalOtpSeed != null && _renewalOtpSeed is not PushOtp) {
                Log.Info("Reusing cached OTP.");

                if (await TryValidateCachedOtpAsync()) {
                    CleanUp();
                    return;
                }
            }

            // The remaining callbacks are needed only once the user is prompted, so they are taken
            // from the consumable here.
            _needNewCredentials = renewal.NeedNewCredentials;
            _logoutOnInitializeFailed = renewal.LogoutOnInitializeFailed;
            _triggerCollectiveFailoverAsync = renewal.TriggerCollectiveFailoverAsync;

            var renewalAction = new OtpAction("mfa-renewal", renewal.Message, new RemedyProperties(null, null, null), null, true) {
                ShowFullscreen = true,
                Prioritized = true
            };
            await RequestActionAsync(renewalAction, props).ConfigureAwait(false);
        }
    }

    protected override async Task InitiateActionAsync(IUserAction action) {
        if (!await InitializeOtpSeedAsync(action as OtpAction)) {
            // If no seed could be set up, the logout callback stored in ConsumeAsync is invoked.
            _logoutOnInitializeFailed!();
        }
    }

    protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed? otpSeed) {
        // providerId is not used: renewal always validates against the on-boarding seed, which is
        // kept in the field for the later validation.
        var success = Logic.InitializeOnBoardingOtpSeed(out otpSeed);
        _renewalOtpSeed = otpSeed;
        return success;
    }

    private async Task<bool> TryValidateCachedOtpAsync() {
        try {
            // The cached attempt cannot be cancelled. Any exception, including a rejected OTP,
            // falls back to prompting the user.
            var authResponse = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed!, _cachedOtp!, () => false);
            await _renewalDoneAsync!(authResponse).ConfigureAwait(false);
            return true;
        } catch (Exception e) {
            Log.Info($"Cached OTP was not accepted. Prompting the user again. Reason: {e.Message}");
            return false;
        }
    }

    protected override async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction? otpAction, Func<bool> isCanceled) {
        try {
            // Stored before validating, so a later renewal can retry this OTP without a prompt if
            // this attempt does not reach CleanUp.
            _cachedOtp = otpInfo.Otp;
            var authResponse = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed!, otpInfo.Otp, isCanceled);
            // A cancel during validation discards the response and keeps the state for the next
            // attempt.
            if (isCanceled())
                return;

            await _renewalDoneAsync!(authResponse).ConfigureAwait(false);
        } catch (OnBoardingLoginException) {
            // Rejected credentials ask for new ones and remove the OTP action, unless the user has
            // cancelled in the meantime.
            if (!isCanceled()) {
                _needNewCredentials!();
                await RemoveCancelledActionAsync(otpAction).ConfigureAwait(false);
            }
            return;
        } catch (IOException e) {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
            // Transport, HTTP, argument and format failures all trigger collective failover first,
            // then surface as an ErrorMessageException with text for the user.
            await _triggerCollectiveFailoverAsync!().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        } catch (HttpException) {
            await _triggerCollectiveFailoverAsync!().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        } catch (ArgumentException e) {
            await _triggerCollectiveFailoverAsync!().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
        } catch (FormatException e) {
            Log.Error($"JSON parsing error. {e}");
            await _triggerCollectiveFailoverAsync!().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        CleanUp();
    }

    /// <summary>
    /// The failover and logout callbacks are not reset here; they are overwritten when the next
    /// prompt is set up.
    /// </summary>
    private void CleanUp() {
        _renewalOtpSeed = null;
        _renewalDoneAsync = null;
        _needNewCredentials = null;
        _cachedOtp = null;
    }

}
