/*
 * Receives JSON-RPC calls started by the gateway and forwards each one to the remedy-events
 * receiver as a typed object. Most methods take the raw JsonNode parameter, deserialize it with
 * ConvertToContract, log it, then call one receiver method. A null deserialization result is
 * answered with a -32600 "Invalid request" error. The one-of method walks a list of actions,
 * dispatches each by its type string and tags it with the group id, while the single-action
 * methods pass a null group. SendLogs turns receiver failures into RPC errors that the gateway
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _remedyEvents;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _remedyEvents = receiver;
        }

        /// <summary>
        /// UseSingleObjectParameterDeserialization binds the whole params object to the single node
        /// parameter instead of matching it by property name.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            var data = ConvertToContract<GatewayConfigRelayContract>(node);

            Log.Debug($"Received gateway config relay with '{data.Gateways.Count}' gateways");
            _remedyEvents.HandleGatewayConfigRelay(new GatewayConfigRelay(data.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            var data = ConvertToContract<OneOfContract>(node);

            Log.Debug($"Received one-of with groupId: '{data.GroupId}', actionCount: {data.Actions.Count}");

            // Actions are handled in list order, each awaited before the next. An action whose
            // type matches no case is skipped without any log entry.
            foreach (var action in data.Actions)
            {
                switch (action.Type)
                {
                    case "display-message":
                        // Inside a one-of, the group's DisplayName is used as the name, not
                        // ParseRemedyName.
                        await _remedyEvents.HandleDisplayMessageAsync(new(action.Message, action.ActionIdentifier, data.GroupId));
                        break;
                    case "otp-authentication":
                        // ProviderId is parsed as a Guid here, so a value that is not a GUID
                        // throws before the receiver is called. The password case below passes the
                        // string unchanged.
                        await _remedyEvents.HandleOtpAsync(new(action.Message, new(action.ClaimSuffix, new Guid(action.ProviderId), data.DisplayName), action.ActionIdentifier, data.GroupId));
                        break;
                    case "password-authentication":
                        await _remedyEvents.HandleEnterPasswordAsync(new(action.Message, new(action.ClaimSuffix, action.ProviderId, data.DisplayName), action.ActionIdentifier, data.GroupId));
                        break;
                    case "reason":
                        // A reason carries no provider, so Guid.Empty fills that slot.
                        await _remedyEvents.HandleReasonAsync(new(action.Message, new(action.ClaimSuffix, Guid.Empty, data.DisplayName), action.ActionIdentifier, data.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            var data = ConvertToContract<DisplayMessageContract>(node);

            Log.Debug("Display Message '" + data.Message + "'");
            // A null group id marks an action sent on its own, outside a one-of.
            await _remedyEvents.HandleDisplayMessageAsync(new RemedyDisplayMessage(data.Message, data.ActionIdentifier, null));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            var data = ConvertToContract<RemedyContract>(node);

            Log.Debug("On Otp '" + data.ProviderId + "'");
            // As in the one-of path, a ProviderId that is not a GUID makes the Guid constructor
            // throw.
            await _remedyEvents.HandleOtpAsync(new RemedyOtp(data.Message, new RemedyProperties(data.ClaimSuffix, new Guid(data.ProviderId), ParseRemedyName(data)), data.ActionIdentifier, null));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            var data = ConvertToContract<RemedyContract>(node);

            Log.Debug("On EnterPassword '" + data.Message + "'");
            await _remedyEvents.HandleEnterPasswordAsync(new RemedyEnterPassword(data.Message, new RemedyProperties(data.ClaimSuffix, data.ProviderId, ParseRemedyName(data)), data.ActionIdentifier, null));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            var data = ConvertToContract<RemedyContract>(node);

            Log.Debug("On Reason '" + data.Message + "'");
            // As in the one-of path, a reason carries Guid.Empty in place of a provider.
            await _remedyEvents.HandleReasonAsync(new RemedyReason(data.Message, new RemedyProperties(data.ClaimSuffix, Guid.Empty, ParseRemedyName(data)), data.ActionIdentifier, null));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var data = ConvertToContract<TokenRenewalNotificationContract>(node);

            Log.Debug("On Token renewal notification '" + data.Id + "'");
            // Notifications like this call a synchronous receiver method and return nothing to the
            // gateway.
            _remedyEvents.HandleTokenRenewal(new TokenRenewal(data.Id, data.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var data = ConvertToContract<TokenRevocationContract>(node);

            Log.Debug("On Token revocation notification '" + data.Id + "'");
            _remedyEvents.HandleTokenRevocation(new TokenRevocation(data.Id, data.Reason, data.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var data = ConvertToContract<SessionRemovedContract>(node);

            Log.Debug("On Session removed notification '" + data.Reason + "'");
            _remedyEvents.HandleSessionRemoved(new SessionRemoved(data.Reason));
        }

        /// <summary>
        /// Without the single-object flag, StreamJsonRpc binds apps by its usual rules, by
        /// parameter name or by position.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // The check avoids serializing the whole dictionary to JSON when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Apps Update notification '" + apps.ToJson() + "'");
            }
            _remedyEvents.HandleAppUpdate(new AppsContract { Apps = apps });
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Send Logs notification '" + node.ToJson() + "'");
            }
            // Deserialization happens outside the try, so its -32600 error reaches the gateway
            // unchanged.
            var data = ConvertToContract<SendLogsContract>(node);
            try
            {
                _remedyEvents.HandleSendLogs(data.Id, data.Hostname);
            }
            catch (NotImplementedException)
            {
                // A receiver without log collection answers with -33000, which lets the gateway
                // tell "unsupported" apart from the -32000 failure below.
                throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, (object)null);
            }
            catch (Exception e)
            {
                Log.Error("Failed to collect logs. " + e);
                throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, (object)null);
            }
        }

        private static string ParseRemedyName(RemedyContract contract)
        {
            // Name wins whenever it is non-empty. For example, Name "" with DisplayName "Vpn"
            // gives "Vpn".
            return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
#pragma warning disable IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code. Deserialization is done on all public properties and should not break.
            // A JSON null deserializes to null and is rejected below; malformed content throws
            // from Deserialize itself.
            var data = node.Deserialize<T>();
#pragma warning restore IL2026
            if (data is not null)
            {
                return data;
            }

            Log.Warn("Failed to convert control channel contract.");
            // -32600 is the JSON-RPC 2.0 code for an invalid request object.
            throw new RemoteInvocationException("Invalid request", -32600, (object)null);
        }
    }
}
