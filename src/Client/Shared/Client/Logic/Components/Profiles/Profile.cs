using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// A stored profile: a controller, the identity provider to sign in with and the pinned CA fingerprint.
    /// Profiles are equal when their ids are equal.
    /// </summary>
    public class Profile
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("controllerUrl")]
        public ControllerUrl ControllerUrl { get; set; }

        [JsonPropertyName("identityProvider")]
        public IdentityProvider IdentityProvider { get; set; }

        [JsonPropertyName("caFingerprint")]
        public string CaFingerprint { get; set; }

        [JsonPropertyName("configuringCollective")]
        public string ConfiguringCollective { get; set; }

        [JsonPropertyName("grouping")]
        public ProfileGrouping Grouping { get; set; }

        /// <summary>
        /// Gives the profile a name not used by any other of <paramref name="profiles"/> by appending a number.
        /// </summary>
        public void RenameIfExists(IEnumerable<Profile> profiles)
        {
            var usedNames = profiles.Where(profile => !Equals(profile))
                .Select(profile => profile.Name)
                .ToHashSet(StringComparer.Ordinal);
            if (!usedNames.Contains(Name))
            {
                return;
            }

            var baseName = Name;
            var number = 2;
            while (usedNames.Contains($"{baseName} ({number})"))
            {
                number++;
            }

            Name = $"{baseName} ({number})";
        }

        public string ToJsonString()
        {
            return Serializer.ToJson(this);
        }

        public string ToLogString()
        {
            return $"profile '{Name}' (id: {Id}, controller: {ControllerUrl?.Url?.Host}, identity provider: {IdentityProvider?.Name})";
        }

        public ProfileMetaDataContract CreateOutgoingContract()
        {
            return new ProfileMetaDataContract
            {
                Id = Id,
                Name = Name,
                GroupId = Grouping?.GroupId
            };
        }

        public override bool Equals(object obj)
        {
            return obj is Profile other && string.Equals(Id, other.Id, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode(StringComparison.Ordinal) ?? 0;
        }
    }
}
