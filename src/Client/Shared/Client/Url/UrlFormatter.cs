using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Client.Url
{
    /// <summary>
    /// Parses profile links. A profile link is the controller's http(s) URL with query parameters:
    /// <c>https://controller.example.com:8443/?idp=local&amp;ca=&lt;sha256 hex&gt;[&amp;nextCa=&lt;sha256 hex&gt;][&amp;spaName=..&amp;spaKey=..][&amp;name=..][&amp;group=&lt;id&gt;&amp;weight=&lt;n&gt;]</c>.
    /// <c>idp</c> (identity provider name) and <c>ca</c> (CA certificate fingerprint) are required. The controller URL is the
    /// scheme, host and port of the link.
    /// </summary>
    public static class UrlFormatter
    {
        public const string IdentityProviderParameter = "idp";
        public const string CaFingerprintParameter = "ca";
        public const string NextCaFingerprintParameter = "nextCa";
        public const string SpaNameParameter = "spaName";
        public const string SpaKeyParameter = "spaKey";
        public const string NameParameter = "name";
        public const string GroupParameter = "group";
        public const string WeightParameter = "weight";

        private const int Sha256HexLength = 64;

        /// <summary>
        /// Parses and checks a profile link for a new profile. Links of a controller (CA fingerprint) whose profiles are
        /// configured by an administrator (<paramref name="existingControllers"/>) are refused.
        /// Returns the controller URL.
        /// </summary>
        public static string ValidateControllerUrl(string url, IEnumerable<string> existingControllers, out UrlConfiguration urlConfiguration)
        {
            urlConfiguration = Parse(url);
            var fingerprints = new[] { urlConfiguration.CaFingerprint, urlConfiguration.NextCaFingerprint };
            if (existingControllers != null && existingControllers.Any(existing => fingerprints.Contains(existing, StringComparer.OrdinalIgnoreCase)))
            {
                throw new UrlException("The profiles of this controller are configured by the administrator.", DisplayMessages.ProfilesControlledByAdmin);
            }

            return urlConfiguration.ControllerUrl.Url.ToString();
        }

        /// <summary>Parses a profile link; throws <see cref="UrlException"/> if it is not valid.</summary>
        public static UrlConfiguration Parse(string link)
        {
            if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri))
            {
                throw new UrlException($"Profile link '{link}' is not an absolute URL.", DisplayMessages.InvalidControllerUrl);
            }

            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                throw new UrlException($"Profile link scheme '{uri.Scheme}' is not supported.", DisplayMessages.UnsupportedUrl);
            }

            var query = ParseQuery(uri.Query);
            var identityProviderName = Get(query, IdentityProviderParameter);
            if (string.IsNullOrEmpty(identityProviderName))
            {
                throw new UrlException("Profile link has no identity provider.", DisplayMessages.InvalidControllerUrl);
            }

            var caFingerprint = ParseFingerprint(Get(query, CaFingerprintParameter), required: true);
            var nextCaFingerprint = ParseFingerprint(Get(query, NextCaFingerprintParameter), required: false);

            SpaConfig spa = null;
            var spaKey = Get(query, SpaKeyParameter);
            if (!string.IsNullOrEmpty(spaKey))
            {
                spa = new SpaConfig { Name = Get(query, SpaNameParameter), Key = spaKey };
            }

            var weight = 0;
            var weightText = Get(query, WeightParameter);
            if (weightText != null && !int.TryParse(weightText, NumberStyles.Integer, CultureInfo.InvariantCulture, out weight))
            {
                throw new UrlException($"Profile link weight '{weightText}' is not a number.", DisplayMessages.InvalidControllerUrl);
            }

            return new UrlConfiguration
            {
                ControllerUrl = new ControllerUrl(new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"), spa),
                IdentityProviderName = identityProviderName,
                CaFingerprint = caFingerprint,
                NextCaFingerprint = nextCaFingerprint,
                Name = Get(query, NameParameter),
                GroupId = Get(query, GroupParameter),
                GroupWeight = weight
            };
        }

        private static string ParseFingerprint(string value, bool required)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (required)
                {
                    throw new UrlException("Profile link has no CA fingerprint.", DisplayMessages.InvalidControllerUrl);
                }
                return null;
            }

            var fingerprint = value.Replace(":", string.Empty).ToLowerInvariant();
            if (fingerprint.Length != Sha256HexLength || !fingerprint.All(Uri.IsHexDigit))
            {
                throw new UrlException($"Profile link CA fingerprint '{value}' is not a SHA-256 hex string.", DisplayMessages.InvalidControllerUrl);
            }
            return fingerprint;
        }

        private static string Get(Dictionary<string, string> query, string name)
        {
            return query.TryGetValue(name, out var value) ? value : null;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(separator < 0 ? pair : pair.Substring(0, separator));
                var value = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(separator + 1));
                result[name] = value;
            }
            return result;
        }
    }
}
