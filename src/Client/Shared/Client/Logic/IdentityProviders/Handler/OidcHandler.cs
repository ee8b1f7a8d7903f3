using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// OpenID Connect, authorization code flow with PKCE for a native app (RFC 8252): the browser (through the UI) signs
    /// in at the issuer's authorization endpoint and is sent back to the local listener
    /// (<see cref="ExternalAuthenticationHandler.OidcRedirectUri"/>) with a code, which is exchanged at the token
    /// endpoint for the ID token (sent to the controller) and the refresh token (kept in secure storage). A stored
    /// refresh token renews the ID token without the browser, except for remedies, which ask for a new sign-in.
    /// </summary>
    public class OidcHandler : ProviderHandler
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private Func<Task> _onTokenReceivedAsync;
        private string _authorizationEndpoint;
        private string _tokenEndpoint;
        private string _state;
        private string _codeVerifier;

        public OidcHandler(OidcProvider provider, bool isRemedy, ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler)
            : base(provider, isRemedy)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
        }

        private OidcProvider OidcProvider => (OidcProvider)Provider;

        public override RenewUserAction CreateRenewAction() => new RenewOidcTokenAction(Provider.Name);

        public override UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, Provider.Name, groupId);
        }

        public override async Task<bool> RenewTokenAsync(Func<Task> onTokenReceivedAsync, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false)
        {
            _onTokenReceivedAsync = onTokenReceivedAsync;
            OidcProvider.IdToken = null;
            await DiscoverAsync().ConfigureAwait(false);

            if (!IsRemedy && !switchUser && !string.IsNullOrEmpty(OidcProvider.RefreshToken))
            {
                if (await RequestTokensAsync(new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = OidcProvider.RefreshToken,
                        ["client_id"] = OidcProvider.ClientId
                    }).ConfigureAwait(false))
                {
                    Log.Info($"Renewed the OIDC tokens of {Provider} with the refresh token.");
                    return true;
                }

                Log.Info($"The refresh token of {Provider} was not accepted; signing in through the browser.");
                OidcProvider.RefreshToken = null;
                _secureStorage.RemoveOidcRefreshToken(Provider.Name);
            }

            _state = RandomString();
            _codeVerifier = RandomString();
            _externalAuthenticationHandler.WaitForOidcResponse(HandleOidcResponseAsync);
            Retry(switchUser, liveAppInstance);
            return false;
        }

        /// <summary>
        /// Sends the authorization link to the UI (again); <paramref name="switchUser"/> asks the issuer for a new sign-in.
        /// </summary>
        public void Retry(bool switchUser, Guid? liveAppInstance)
        {
            if (string.IsNullOrEmpty(_authorizationEndpoint) || _state == null)
            {
                Log.Warn($"No OIDC authorization endpoint known for {Provider}.");
                throw new ErrorMessageException(DisplayMessages.OidcFailed);
            }

            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)));
            var url = $"{_authorizationEndpoint}{(_authorizationEndpoint.Contains('?') ? "&" : "?")}response_type=code" +
                      $"&client_id={Uri.EscapeDataString(OidcProvider.ClientId ?? string.Empty)}" +
                      $"&redirect_uri={Uri.EscapeDataString(_externalAuthenticationHandler.OidcRedirectUri)}" +
                      $"&scope={Uri.EscapeDataString(OidcProvider.Scope ?? "openid")}&state={_state}" +
                      $"&code_challenge={challenge}&code_challenge_method=S256" + (switchUser ? "&prompt=login" : string.Empty);
            Log.Info($"Opening OIDC sign-in of {Provider} in the browser.");
            _externalAuthenticationHandler.OpenLink(url, liveAppInstance);
        }

        public override void CleanUp()
        {
            _externalAuthenticationHandler.StopWaitingForOidcResponse(HandleOidcResponseAsync);
            _onTokenReceivedAsync = null;
        }

        private async Task HandleOidcResponseAsync(NameValueCollection parameters)
        {
            if (_state == null || parameters.Get("state") != _state)
            {
                Log.Warn($"Ignoring an OIDC response for another sign-in than {Provider}'s.");
                return;
            }

            _externalAuthenticationHandler.StopWaitingForOidcResponse(HandleOidcResponseAsync);
            var code = parameters.Get("code");
            if (string.IsNullOrEmpty(code))
            {
                Log.Warn($"OIDC sign-in at {Provider} failed: {parameters.Get("error")} {parameters.Get("error_description")}");
            }
            else if (await RequestTokensAsync(new Dictionary<string, string>
                     {
                         ["grant_type"] = "authorization_code",
                         ["code"] = code,
                         ["redirect_uri"] = _externalAuthenticationHandler.OidcRedirectUri,
                         ["client_id"] = OidcProvider.ClientId,
                         ["code_verifier"] = _codeVerifier
                     }).ConfigureAwait(false))
            {
                Log.Info($"Received the OIDC tokens of {Provider}.");
            }

            var onTokenReceivedAsync = _onTokenReceivedAsync;
            if (onTokenReceivedAsync != null)
            {
                await onTokenReceivedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Reads the endpoints from the issuer's discovery document (OpenID Connect Discovery).</summary>
        private async Task DiscoverAsync()
        {
            if (_tokenEndpoint != null)
            {
                return;
            }

            try
            {
                var url = OidcProvider.Issuer.TrimEnd('/') + "/.well-known/openid-configuration";
                using var document = JsonDocument.Parse(await Http.GetStringAsync(url).ConfigureAwait(false));
                _authorizationEndpoint = document.RootElement.GetProperty("authorization_endpoint").GetString();
                _tokenEndpoint = document.RootElement.GetProperty("token_endpoint").GetString();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                          or KeyNotFoundException or InvalidOperationException or ArgumentException
                                          or NullReferenceException)
            {
                Log.Warn($"OIDC discovery of {Provider} at '{OidcProvider.Issuer}' failed: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.OidcFailed);
            }
        }

        /// <returns>false if the token endpoint refused the grant or could not be reached</returns>
        private async Task<bool> RequestTokensAsync(Dictionary<string, string> form)
        {
            try
            {
                using var response = await Http.PostAsync(_tokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warn($"The OIDC token endpoint of {Provider} refused the {form["grant_type"]} grant ({(int)response.StatusCode}): {body}");
                    return false;
                }

                using var tokens = JsonDocument.Parse(body);
                var idToken = tokens.RootElement.GetProperty("id_token").GetString();
                var username = UsernameOf(idToken);
                OidcProvider.IdToken = idToken;
                OidcProvider.Username = username;
                if (tokens.RootElement.TryGetProperty("refresh_token", out var refreshToken) && refreshToken.GetString() is { Length: > 0 } value)
                {
                    OidcProvider.RefreshToken = value;
                    _secureStorage.StoreOidcRefreshToken(Provider.Name,
                        JsonSerializer.Serialize(new OidcRefreshToken { Username = username, RefreshToken = value }));
                }

                return true;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                          or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                Log.Warn($"OIDC token request to {Provider} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>The user named by the ID token (not verified here: the controller checks it).</summary>
        private static string UsernameOf(string idToken)
        {
            var parts = idToken?.Split('.');
            if (parts is not { Length: 3 })
            {
                throw new FormatException("The ID token is not a JWT.");
            }

            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            using var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            foreach (var name in new[] { "preferred_username", "email", "sub" })
            {
                if (claims.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }

            return null;
        }

        private static string RandomString() => Base64Url(RandomNumberGenerator.GetBytes(32));

        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
