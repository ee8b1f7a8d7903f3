using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// User-facing texts for a rejected second factor.
    /// </summary>
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool push, bool fido2, bool isInvalidInput)
        {
            if (!isInvalidInput)
            {
                return DisplayMessages.InternalError;
            }
            if (fido2)
            {
                return DisplayMessages.FIDO2IncorrectKeyError;
            }
            return push ? DisplayMessages.AdditionalAuthenticationFailed : DisplayMessages.InvalidOtp;
        }
    }
}
