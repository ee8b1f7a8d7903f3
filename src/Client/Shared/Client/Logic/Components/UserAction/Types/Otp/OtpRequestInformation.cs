/*
 * Carries the data of one OTP request: remedy properties, the entered OTP, state, timeout, and the
 * push, FIDO2 and send-password flags. Only Otp can change after construction.
 */
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public struct OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout, bool isPush, bool isFido2, bool sendPassword)
{
    public readonly RemedyProperties RemedyProperties => remedyProperties;

    public string Otp { get; set; } = otp;

    public readonly string State => state;

    public readonly int Timeout => timeout;

    public readonly bool Push => isPush;

    public readonly bool FIDO2 => isFido2;

    public readonly bool SendPassword => sendPassword;

    /// <summary>
    /// The OTP value and the three flags are left out of the text.
    /// </summary>
    public override string ToString()
    {
        return $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
    }
}
