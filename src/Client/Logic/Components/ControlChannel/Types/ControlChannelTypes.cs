using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class AsyncRequestResult<T>(T result, Exception exception)
    {
        public readonly Exception Exception = exception;
        public readonly T Result = result;
    }

    public class ClaimsTokenInvalidException(string message, Exception? innerException, string tokenId) : TokenException(message, innerException, tokenId);

    public class GatewayConfigRelay
    {
        public GatewayConfigRelay(IEnumerable<GatewayUpdateContract> gateways)
        {
            Gateways = gateways.Select(gateway => new GatewayUpdate
            {
                Name = gateway.Name,
                Hostname = gateway.Hostname,
                Weight = gateway.Weight
            }).ToList();
        }

        public List<GatewayUpdate> Gateways { get; }
        public override string ToString() => $"[GatewayConfigRelay: Gateways [{string.Join(", ", Gateways)}]]";
    }
    public class GatewayUpdate
    {
        public string Name { get; init; } = null!;
        public string Hostname { get; init; } = null!;
        public int Weight { get; init; }

        public override string ToString() => $"[GatewayUpdate: Name '{Name}', Hostname '{Hostname}', Weight {Weight}]";
    }
    public class InvalidDeviceClaimsException(string message, Exception? innerException) : Exception(message, innerException);

    public class NewClaimsTokenRequiredException(string message, Exception? innerException, string tokenId) : TokenException(message, innerException, tokenId);

    public class NewEntitlementTokenRequiredException(string message, Exception? innerException, string tokenId) : TokenException(message, innerException, tokenId);

    public class RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null) : IRemedyControlChannelAction, IConsumable
    {
        public string Message { get; } = message;
        public string ActionIdentifier { get; } = actionIdentifier;

        public string? GroupId { get; } = groupId;

        public ControlChannelType Type => ControlChannelType.DisplayMessage;

        public override string ToString()
        {
            return $"[RemedyDisplayMessage: Message '{Message}']";
        }
    }

    public class RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null) : IRemedyControlChannelAction, IConsumable
    {
        public ControlChannelType Type => ControlChannelType.RenewPassword;
        public string Message { get; } = message;
        public RemedyProperties RemedyProperties { get; } = remedyProperties;

        public string ActionIdentifier { get; } = actionIdentifier;

        public string? GroupId { get; } = groupId;

        public override string ToString()
        {
            return $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }

    public class RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null) : IRemedyControlChannelAction, IConsumable
    {
        public ControlChannelType Type => ControlChannelType.Otp;
        public string Message { get; } = message;
        public RemedyProperties RemedyProperties { get; } = remedyProperties;
        public string? GroupId { get; } = groupId;

        public string ActionIdentifier { get; } = actionIdentifier;

        public override string ToString()
        {
            return $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }

    public class RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null) : IRemedyControlChannelAction, IConsumable
    {
        public string Message { get; } = message;
        public RemedyProperties RemedyProperties { get; } = remedyProperties;

        public string ActionIdentifier { get; } = actionIdentifier;

        public string? GroupId { get; } = groupId;

        public ControlChannelType Type => ControlChannelType.Reason;

        public override string ToString()
        {
            return $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }

    public class SessionNotFoundException : Exception;

    public class SessionRemoved(string raw) : IControlChannelAction
    {
        public string Raw { get; } = raw;
        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public override string ToString()
        {
            return $"[SessionRemoved: Token '{Raw}']";
        }
    }

    public abstract class TokenException : Exception
    {
        public string TokenId { get; }

        protected TokenException(string message, Exception? innerException, string tokenId) : base(message, innerException)
        {
            TokenId = tokenId;
        }
    }

    public class TokenRenewal(string tokenId, int timeLeft) : ITokenAction
    {
        public string TokenId { get; } = tokenId;
        public int TimeLeft { get; } = timeLeft;

        public ControlChannelType Type => ControlChannelType.Renewal;
        public override string ToString()
        {
            return $"TokenId: {TokenId}, Type: {Type}";
        }
    }

    public class TokenRevocation : ITokenAction
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }
        public string Reason { get; }
        public int TimeLeft { get; }

        public ControlChannelType Type => ControlChannelType.Revocation;
        public override string ToString()
        {
            return $"TokenId: {TokenId}, Type: {Type}, Reason: {Reason}";
        }
    }
    public class UnreachableSitesContract : IGatewayContract
    {
        [System.Text.Json.Serialization.JsonPropertyName("sites")]
        public IEnumerable<string> Sites
        {
            get;
            set;
        }

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public int Version
        {
            get;
            set;
        }
    }
}
