namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum ControlChannelType
    {
        DisplayMessage, // Text to display
        Otp, // Send OTP back only
        OtpWithError, // Send OTP back with error message to display
        OtpWithSeed, // Send OTP and go to OTP catcher
        Reason, // Enter a reason message
        RenewPassword,
        Renewal,
        Revocation,
        SessionRemoved
    }

    public interface IControlChannelAction
    {
        ControlChannelType Type { get; }
    }

    /// <summary>
    /// Actions that concern one specific token also expose its id.
    /// </summary>
    public interface ITokenAction : IControlChannelAction
    {
        string TokenId { get; }
    }
}
