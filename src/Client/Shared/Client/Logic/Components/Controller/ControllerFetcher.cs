/*
 * Sends controller REST calls over a shared REST fetcher and turns their JSON replies into client
 * types. Most operations build an optional request object, resolve the route location and go
 * through the private Fetch helper. Fetch logs the location and adds an authorization header
 * whenever the claims token carries a token. Replies land in small private contract classes, and
 * their single field is read with ?. so that a null reply gives null. Two error paths are
 * converted: a 406 from the CA certificate route becomes a version-incompatibility exception when
 * its body names a positive max version, and a 404 from provider lookups becomes null. OTP
 * initialization replies are mapped to seed objects by ToSeed.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Communication.Rpc.Fetcher.Factory;
using System.Net.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using HttpRequestException = Shared.Http.Exceptions.HttpRequestException;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller REST client: each IControllerFetcher operation is one route of <see cref="ControllerRoutes"/>,
    /// sent over a <see cref="IRestFetcher"/>. Authenticated operations carry <c>Authorization: Bearer &lt;claims token&gt;</c>.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// The transport used by every call, including the upload, which bypasses Fetch; Dispose
        /// forwards to it, so disposing this object also disposes the fetcher.
        /// </summary>
        private readonly IRestFetcher _fetcher;

        public ControllerFetcher(IRestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        public void Dispose()
        {
            _fetcher.Dispose();
        }

        public string GetCaCertificate()
        {
            try
            {
                // This is sent without a claims token, so the request has no authorization header;
                // a null reply yields a null certificate rather than an exception.
                return Fetch<CertificateResponse>(ControllerRoutes.GetCaCertificate.Location(), null, null)?.Certificate;
            }
            catch (HttpNotAcceptableException e)
            {
                // The 406 body may name the highest API version the controller accepts;
                // ReadMaxVersion gives 0 when the body is empty, unparseable or lacks the field.
                var maxVersion = ReadMaxVersion(e.Body);
                // With no usable version the original exception is rethrown unchanged; for
                // example, an empty body gives 0 and rethrows, while a body naming version 3 is
                // wrapped with 3.
                if (maxVersion <= 0)
                {
                    throw;
                }
                throw new ControllerApiVersionIncompatibleException(maxVersion, e);
            }
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            // Unlike GetCaCertificate, this call is authenticated and has no 406 translation, so a
            // 406 here propagates as is.
            return Fetch<CertificateResponse>(ControllerRoutes.GetNextCaCertificate.Location(), null, claimsToken)?.Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            return FetchProvider(ControllerRoutes.GetProviderByName.Location(name));
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            // Guid.ToString() yields the default hyphenated 36-character form, which is
            // substituted into the route path.
            return FetchProvider(ControllerRoutes.GetProviderById.Location(id.ToString()));
        }

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string onBoardingCookie)
        {
            // The claims token is optional here; when it is null, or its Token is null, the
            // request goes out without an authorization header.
            var request = AuthenticationRequest.Create(provider, deviceInfo, onBoardingCookie);
            return Fetch<AuthenticationData>(ControllerRoutes.Authenticate.Location(), request, claimsToken);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            return Fetch<ClaimsTokenResponse>(ControllerRoutes.RefreshClaimsToken.Location(), null, claimsToken)?.ClaimsToken;
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken = null)
        {
            // The optional device claims token is converted by TokenParser into the string the
            // request field expects.
            var request = new AuthorizationRequest { DeviceClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken) };
            return Fetch<AuthorizationData>(ControllerRoutes.Authorize.Location(), request, claimsToken);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var request = AuthenticationRequest.Create(provider, deviceInfo, null);
            // This is sent without a claims token and with no on-boarding cookie; ToSeed picks the
            // seed type from the reply's Type field.
            return Fetch<OtpInitializationResponseContract>(ControllerRoutes.InitializeOnBoardingOtp.Location(), request, null)?.ToSeed();
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            var request = new OtpInitializationRequest { ProviderId = providerId, Password = password };
            return Fetch<OtpInitializationResponseContract>(ControllerRoutes.InitializeOtp.Location(), request, claimsToken)?.ToSeed();
        }

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0)
        {
            // Create fills in only the first factor and the device, so the OTP and RADIUS state
            // are set afterwards; extraTimeout is passed through to the fetcher.
            var request = AuthenticationRequest.Create(provider, deviceInfo, null);
            request.Otp = otp;
            request.RadiusState = onBoardingRadiusState;
            return Fetch<AuthenticationData>(ControllerRoutes.OnBoardWithOtp.Location(), request, claimsToken, extraTimeout);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            // When RemedyProperties is null, the claim suffix is sent as null and the provider id
            // as Guid.Empty.
            var request = new OtpRequest
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                ProviderId = info.RemedyProperties?.ProviderId ?? Guid.Empty,
                Otp = info.Otp,
                State = info.State,
                Push = info.Push,
                Fido2 = info.FIDO2,
                SendPassword = info.SendPassword
            };
            // The per-request info.Timeout is passed as the fetcher's extra timeout.
            return Fetch<ClaimsTokenResponse>(ControllerRoutes.Otp.Location(), request, claimsToken, info.Timeout)?.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            var request = new EnterPasswordRequest
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                ProviderId = info.RemedyProperties?.ProviderId ?? Guid.Empty,
                Password = info.Password,
                SamlToken = info.SamlToken,
                IdToken = info.IdToken,
                AccessToken = info.AccessToken,
                SignedData = info.SignedData
            };
            return Fetch<ClaimsTokenResponse>(ControllerRoutes.EnterPassword.Location(), request, claimsToken)?.ClaimsToken;
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var request = new SignCertificateRequest { PublicKey = publicKey };
            return Fetch<CertificateResponse>(ControllerRoutes.SignVpnCertificate.Location(), request, claimsToken)?.Certificate;
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            // The enumerable is materialized once with ToList so that the request body holds a
            // concrete list.
            var request = new DownloadScriptsRequest { Names = scriptsToDownload.ToList() };
            return Fetch<List<DeviceScriptFileContract>>(ControllerRoutes.DownloadScripts.Location(), request, claimsToken);
        }

        public async System.Threading.Tasks.Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            // The path comes from FillPath plus an escaped query; for example, the hostname "my
            // host" becomes "?hostname=my%20host", and a null hostname sends an empty value.
            var path = ControllerRoutes.UploadLogs.FillPath(id) + "?hostname=" + Uri.EscapeDataString(hostname ?? string.Empty);
            Log.Info($"Uploading logs to controller: {ControllerRoutes.UploadLogs.Method} {path}");
            // This uses the same header builder as Fetch, so a token-less claims token uploads
            // without authorization.
            await _fetcher.UploadAsync(path, filePath, CreateAuthorizationHeader(claimsToken)).ConfigureAwait(false);
        }

        public void Logout(ClaimsToken claimsToken)
        {
            // The reply body is deserialized as a plain object and discarded; only exceptions
            // signal failure.
            Fetch<object>(ControllerRoutes.Logout.Location(), null, claimsToken);
        }

        /// <summary>
        /// Only a 404 is turned into null; every other exception from Fetch reaches the caller.
        /// </summary>
        private ProviderNameObject FetchProvider(string location)
        {
            try
            {
                return Fetch<ProviderNameObject>(location, null, null);
            }
            catch (HttpNotFoundException)
            {
                Log.Info($"Identity provider not found on the controller ({location}).");
                return null;
            }
        }

        private T Fetch<T>(string location, object body, ClaimsToken claimsToken, int extraTimeout = 0) where T : new()
        {
            Log.Debug($"Controller request {location}");
            // The body is typed as object for the fetcher; routes without a body pass null, and
            // unauthenticated calls pass a null header.
            return _fetcher.Fetch<T, object>(location, body, CreateAuthorizationHeader(claimsToken), extraTimeout);
        }

        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken)
        {
            // The scheme constant and the token are concatenated directly, with no separator added
            // here; a null token object and a null Token string both yield no header.
            return claimsToken?.Token == null ? null : new AuthorizationHeader { Authorization = ControllerRoutes.AuthorizationScheme + claimsToken.Token };
        }

        private static int ReadMaxVersion(string body)
        {
            try
            {
                // If the body is null or empty, or deserializes to null, the result is 0, and an
                // absent field also reads as the int default 0.
                return string.IsNullOrEmpty(body) ? 0 : Shared.Utility.Json.Serializer.ToObject<VersionErrorResponse>(body)?.MaxVersion ?? 0;
            }
            catch (FormatException)
            {
                // Only FormatException is mapped to 0; any other exception from the serializer
                // propagates out of the catch in GetCaCertificate.
                return 0;
            }
        }

        /// <summary>Body of authentication, on-boarding OTP initialization and on-boarding OTP: the first factor and the device.</summary>
        private sealed class AuthenticationRequest
        {
            [JsonPropertyName("providerName")] public string ProviderName { get; set; }
            [JsonPropertyName("providerType")] public string ProviderType { get; set; }
            [JsonPropertyName("username")] public string Username { get; set; }
            [JsonPropertyName("password")] public string Password { get; set; }
            [JsonPropertyName("samlResponse")] public string SamlResponse { get; set; }
            [JsonPropertyName("idToken")] public string IdToken { get; set; }
            [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
            [JsonPropertyName("deviceInfo")] public DeviceInfo DeviceInfo { get; set; }
            /// <summary>
            /// This stays null on both OTP on-boarding paths, which call Create with a null cookie.
            /// </summary>
            [JsonPropertyName("onBoardingCookie")] public string OnBoardingCookie { get; set; }
            [JsonPropertyName("otp")] public string Otp { get; set; }
            [JsonPropertyName("radiusState")] public string RadiusState { get; set; }

            /// <summary>
            /// The common fields are set first, then the provider's runtime type selects which
            /// first-factor field is filled; a provider type that matches no case leaves every
            /// credential field null. The provider must be non-null because its Name is read
            /// unconditionally.
            /// </summary>
            public static AuthenticationRequest Create(IdentityProvider provider, DeviceInfo deviceInfo, string onBoardingCookie)
            {
                var request = new AuthenticationRequest
                {
                    ProviderName = provider.Name,
                    ProviderType = provider.Type,
                    DeviceInfo = deviceInfo,
                    OnBoardingCookie = onBoardingCookie
                };
                switch (provider)
                {
                    case CredentialProvider credentialProvider:
                        // A credential provider with null Credentials sends both username and
                        // password as null.
                        request.Username = credentialProvider.Credentials?.Username;
                        request.Password = credentialProvider.Credentials?.Password;
                        break;
                    case SamlProvider samlProvider:
                        request.SamlResponse = samlProvider.Token;
                        break;
                    case OidcProvider oidcProvider:
                        request.IdToken = oidcProvider.IdToken;
                        break;
                    case IdentityProviders.CertificateProvider certificateProvider:
                        request.SignedData = certificateProvider.SignedData;
                        break;
                }
                return request;
            }
        }

        private sealed class AuthorizationRequest
        {
            [JsonPropertyName("deviceClaimsToken")] public string DeviceClaimsToken { get; set; }
        }

        private sealed class OtpInitializationRequest
        {
            [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
            [JsonPropertyName("password")] public string Password { get; set; }
        }

        private sealed class OtpRequest
        {
            [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
            /// <summary>
            /// Guid.Empty is sent when the OTP info has no remedy properties.
            /// </summary>
            [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
            [JsonPropertyName("otp")] public string Otp { get; set; }
            [JsonPropertyName("state")] public string State { get; set; }
            [JsonPropertyName("push")] public bool Push { get; set; }
            [JsonPropertyName("fido2")] public bool Fido2 { get; set; }
            [JsonPropertyName("sendPassword")] public bool SendPassword { get; set; }
        }

        private sealed class EnterPasswordRequest
        {
            [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
            [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
            [JsonPropertyName("password")] public string Password { get; set; }
            [JsonPropertyName("samlToken")] public string SamlToken { get; set; }
            [JsonPropertyName("idToken")] public string IdToken { get; set; }
            [JsonPropertyName("accessToken")] public string AccessToken { get; set; }
            [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
        }

        private sealed class SignCertificateRequest
        {
            [JsonPropertyName("publicKey")] public string PublicKey { get; set; }
        }

        private sealed class DownloadScriptsRequest
        {
            [JsonPropertyName("names")] public List<string> Names { get; set; }
        }

        /// <summary>
        /// This is shared by the CA, next-CA and VPN signing routes, which all reply with a single
        /// certificate string.
        /// </summary>
        private sealed class CertificateResponse
        {
            [JsonPropertyName("certificate")] public string Certificate { get; set; }
        }

        private sealed class ClaimsTokenResponse
        {
            [JsonPropertyName("claimsToken")] public ClaimsToken ClaimsToken { get; set; }
        }

        private sealed class VersionErrorResponse
        {
            /// <summary>
            /// The JSON name comes from a ControllerRoutes constant, so it is defined in one place
            /// with the routes.
            /// </summary>
            [JsonPropertyName(ControllerRoutes.MaxVersionField)] public int MaxVersion { get; set; }
        }
    }

    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// The Type string selects the seed class, and any value not listed, null included, falls
        /// through to NoSeed. Callers invoke this with ?., so a null contract yields null without
        /// reaching the switch.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received."); 
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                
                case "RadiusChallenge":
                    // The RADIUS response message is written to the info log as received.
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);
                
                case "Push":
                    Log.Info("Push OTP received.");
                    // A push seed carries only the send-password flag and the timeout from the
                    // reply.
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);

                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                
                // The default case covers any unrecognized type as well as a missing one, and
                // keeps only the input type.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
