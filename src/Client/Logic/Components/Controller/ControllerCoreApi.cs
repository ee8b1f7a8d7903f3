/*
 * Wraps one controller fetcher, built by a factory for a chosen API version, and forwards each
 * controller call to it. Initialize or ReinitializeFetcher must run first: they dispose any
 * existing fetcher, create a new one with the current source-IP override, CA certificate and
 * connection timeout, and connect it. Most forwarding methods call CheckInitialized and throw
 * InvalidOperationException until then, or after CleanUp. Fetching a CA certificate instead uses a
 * short-lived separate fetcher, so it works before initialization and leaves the main one
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    using Types;

    public class ControllerCoreApi
    {
        public ControllerUrl ControllerUrl { get; private set; }
        private readonly ControllerFetcherFactory _factory;
        private readonly int _connectionTimeout;
        private IControllerFetcher _implementation;
        /// <summary>
        /// Kept current by the provider's update event, but read only when a fetcher is created, so
        /// a running fetcher keeps the value it was built with until the next reinitialization.
        /// </summary>
        private string _overrideSrcIp;
        /// <summary>
        /// API version used by Initialize and as the first attempt in GetCaCertificate.
        /// </summary>
        private int ApiVersionInUse => 4;
        public bool IsInitialized => _implementation != null;

        /// <summary>
        /// Reads the override once now and subscribes to its update event; the subscription is
        /// never removed here, so the provider keeps a reference to this instance.
        /// </summary>
        public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
            overrideSrcIpProvider.OnOverrideSrcUpdated += () => _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        /// <summary>
        /// Records the URL and builds a connected fetcher at the fixed version 4.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ControllerUrl = controllerUrl;
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        /// <summary>
        /// The old fetcher is disposed before the replacement is created and connected;
        /// ControllerUrl is set first, even if creation or connection then throws.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            ControllerUrl = controllerUrl;
            _implementation?.Dispose();
            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
            _implementation.Connect();
        }

        /// <summary>
        /// Disposes and clears the fetcher so IsInitialized turns false and checked calls throw;
        /// calling it again, or before initializing, does nothing.
        /// </summary>
        public void CleanUp()
        {
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, _overrideSrcIp, caCert, _connectionTimeout);
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.GetNextCaCertificate(claimsToken);
        }

        /// <summary>
        /// Tries version 4 first; if the controller reports the version as incompatible, retries
        /// once with the exception's MaxVersion. A failure of the retry, or any other exception,
        /// reaches the caller. Example: a controller whose MaxVersion is 3 gets a second request
        /// built for version 3.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            try
            {
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException e)
            {
                return GetCaCertificate(controllerUrl, e.MaxVersion);
            }
        }

        /// <summary>
        /// Builds a separate fetcher with no CA certificate, connects it, reads the certificate and
        /// disposes it at the end of the using block, even on failure; the main fetcher and
        /// ControllerUrl are not changed.
        /// </summary>
        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            using (var ctrl = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                ctrl.Connect();
                return ctrl.GetCaCertificate();
            }
        }

        public ProviderNameObject GetIdentityProviderByName(string name)
        {
            CheckInitialized();
            return _implementation.GetProviderByName(name);
        }

        public ProviderNameObject GetIdentityProviderById(Guid id)
        {
            CheckInitialized();
            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();
            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();
            return _implementation.DownloadScripts(claimsToken, scriptsToDownload);
        }

        public AuthenticationData GetClaimsToken(
            Client.Logic.IdentityProviders.IdentityProvider provider,
            DeviceInfo deviceInfo,
            ClaimsToken claimsToken,
            string onBoardingCookie
        )
        {
            CheckInitialized();
            return _implementation.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();
            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();
            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();
            return _implementation.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();
            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();
            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            CheckInitialized();
            return _implementation.Authorize(claimsToken, deviceClaimsToken);
        }

        /// <summary>
        /// Awaits the upload with ConfigureAwait(false), so the continuation does not return to the
        /// caller's synchronization context.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            CheckInitialized();
            if (_implementation != null)
            {
                await _implementation.UploadLogsAsync(claimsToken, filePath, id, hostname).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Unlike the other calls, does nothing instead of throwing when no fetcher exists.
        /// </summary>
        public void ResetConnection()
        {
            _implementation?.ResetConnection();
        }

        public void Logout(ClaimsToken claimsToken)
        {
            CheckInitialized();
            _implementation.Logout(claimsToken);
        }
    }
}
