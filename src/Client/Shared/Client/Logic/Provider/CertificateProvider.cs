/*
 * Holds the client's CA and VPN client certificates and raises an update event each time either
 * one is assigned. A CA certificate is read from storage by controller host. It is fetched from
 * the controller only when storage has none and the caller allows it, and a follow-up CA
 * certificate can be fetched and stored ahead of time. The VPN certificate is loaded from storage
 * under a caller-supplied name. When it is missing or an update is forced, an RSA key pair is
 * generated, the fetcher signs the public key and the SSL provider combines both. The VPN and
 * removal paths read the distinguished name from the token provider's claims token.
 */
using System.Diagnostics;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ISecureStorage _secureStorage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ITokenProvider _tokenProvider;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ISslProvider _sslProvider;

    /// <summary>
    /// Backing fields. Their property setters raise the update events on every assignment,
    /// including the same value or null.
    /// </summary>
    private string? _caCertificate;
    private string? _vpnCertificate;

    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

    public string? CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Read by RetrieveVpnCertificate: VpnCert makes it ignore a stored certificate and generate a
    /// new one, and a successful generation sets it back to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate
    {
        get;
        set;
    }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Uses a freshly constructed SslProvider for key generation and certificate assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    /**
     * @return CA certificate which should be stored on controller token
     */
    public string? RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
        ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        // The lookup is keyed by the controller URL's host only, so the port and path play no part
        // in which certificate is found.
        var storedCaCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(storedCaCertificate))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = storedCaCertificate;
            // Returns null when the certificate came from storage, so a non-null result tells the
            // caller it was just fetched from the controller; CaCertificate is set in both cases.
            return null;
        }

        // With the flag set, a missing stored certificate is fatal and the controller is never
        // asked.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /**
     * Checks if there is a secondary CA certificate available whenever a connect attempt fails
     * Use case: CA certificate changes before the certificate is expired
     * User would have to check connect often to keep up with CA changes
     */
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        // Only HttpNotFoundException counts as "no next certificate". Any other failure from the
        // fetch or the store reaches the caller, and nothing is stored then.
        try
        {
            Log.Info("Checking next CA certificate.");
            var caCertificate = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, caCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Only the in-memory VPN certificate is cleared, which raises OnVpnCertificateUpdated; the CA
    /// certificate and stored copies stay as they are.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        // Without an SPA key the default SpaConfig is returned unchanged. With one, the name falls
        // back to the site Id when no key name is given.
        var spaConfig = new SpaConfig();

        if (entitlementToken.SiteInfo.SpaKey is not null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }

    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        // ClaimsToken is dereferenced with the null-forgiving operator, so a claims token must be
        // present before this is called.
        var vpnKeyCn = _tokenProvider.ClaimsToken!.Info.DistinguishedName;
        var vpnCertificate = storage.FetchClientCertificate(storageName);
        // A stored certificate is reused unless a VPN certificate update is forced; an empty
        // string counts as missing.
        if (!string.IsNullOrEmpty(vpnCertificate) &&
            CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = vpnCertificate;
            Log.Info($"VPN certificate found in secure storage for '{vpnKeyCn}'.");
            return true;
        }

        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{vpnKeyCn}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{vpnKeyCn}'. Generating a new key pair.");
        var rsaKeyPair = _sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(rsaKeyPair.PublicKey, out var signedCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{vpnKeyCn}' has failed.");
            // On signing failure the property is set to whatever storage returned, possibly null
            // or empty, which raises the update event; nothing is written to storage.
            VpnCertificate = vpnCertificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{vpnKeyCn}' is retrieved from controller.");
        Log.Debug(signedCertificate);
        // Clearing the force flag lets the next call accept the stored certificate again.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info("VPN certificate retrieved for " + vpnKeyCn + ".");
        // Only the public key went to the fetcher; the returned signed certificate is joined here
        // with the locally generated key pair.
        VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, signedCertificate);
        // The result is written to the injected _secureStorage under storageName, while the lookup
        // above used the storage parameter.
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    /// <summary>
    /// Returns false when the fetcher returns null, in which case the out value is null too.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate is not null;
    }

    /**
     * Removes vpn client certificate from secure storage
     */
    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name, so
        // nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }
        // The storage name is built from the controller URL together with the user's distinguished
        // name.
        var storageName = ControllerCertificate.CreateCertificateStorageName(
            controllerUrl,
            _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
