/*
 * Receives what the control channel gets from the gateway: a config relay, user-facing remedy
 * requests, token and session events, app updates and log requests.
 */
using System.Threading.Tasks;

using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelRemedyEvents
    {
        /**
         * Handles Responses.
         */
        void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

        // Remedy actions requested by the gateway
        Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);
        Task HandleOtpAsync(RemedyOtp otp);
        Task HandleReasonAsync(RemedyReason reason);
        Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);
        /// <summary>
        /// Token revocation and renewal, session removal, app updates and log requests are handled
        /// synchronously, unlike the user-facing remedies above.
        /// </summary>
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleSessionRemoved(SessionRemoved reason);
        void HandleAppUpdate(AppsContract appsContract);

        void HandleSendLogs(string id, string hostname);
    }
}
