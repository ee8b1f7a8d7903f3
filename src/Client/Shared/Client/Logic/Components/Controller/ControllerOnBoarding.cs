using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Secure-storage keys of on-boarding cookies: <c>onboarding/&lt;CA fingerprint&gt;/&lt;username&gt;/&lt;device id&gt;</c>.
    /// The CA part is the prefix that moves when the controller's CA is replaced by the next CA.
    /// </summary>
    public static class ControllerOnBoarding
    {
        private const string Prefix = "onboarding/";

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            return string.IsNullOrEmpty(caCertificate) ? null : Prefix + caCertificate.GetSha256ThumbprintLower() + "/";
        }

        /// <summary>The key for the user the provider authenticates, or null when the username is not known before authentication.</summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var username = provider switch
            {
                CredentialProvider credentialProvider => credentialProvider.Credentials?.Username,
                SamlProvider samlProvider => samlProvider.Username,
                OidcProvider oidcProvider => oidcProvider.Username,
                _ => null
            };
            return DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo);
        }

        public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
        {
            var prefix = GetOnBoardingPrefix(caCertificate);
            if (prefix == null || string.IsNullOrEmpty(username))
            {
                return null;
            }
            return prefix + username.ToLowerInvariant() + "/" + deviceInfo?.DeviceId;
        }
    }
}
