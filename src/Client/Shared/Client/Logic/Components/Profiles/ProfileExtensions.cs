using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles
{
    public static class ProfileExtensions
    {
        /// <summary>
        /// Reads a profile stored with <see cref="Profile.ToJsonString"/>; null if it cannot be read.
        /// </summary>
        public static Profile ToProfileSafe(this string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                var profile = Serializer.ToObject<Profile>(json);
                if (profile?.ControllerUrl == null || profile.IdentityProvider == null)
                {
                    Log.Warn("Stored profile is incomplete. Ignoring it.");
                    return null;
                }

                return profile;
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                Log.Warn($"Failed to read stored profile: {e.Message}");
                return null;
            }
        }

        public static List<Profile> ToProfilesSafe(this IEnumerable<string> jsons)
        {
            return jsons.Select(ToProfileSafe).Where(profile => profile != null).ToList();
        }
    }
}
