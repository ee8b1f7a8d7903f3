/*
 * Turns each call from the UI into work for the client. Most public methods build a small contract
 * object, wrap it in a matching contract-logic object and await
 * EmpowerIncomingContractLogic.ContractResponseAsync, returning its result unchanged as object.
 * Lifecycle calls (logout, suspend, resume, quit) go straight to the incoming logic instead, and
 * settings-style calls (saveLogs, banner and intro flags, web profile reload) go to the
 * StatusProvider inherited from the handshake base. Desktop-only methods call NotAllowedOnWeb
 * first; when the instance was built with isWeb true, it rejects the call with a
 * RemoteInvocationException before any contract is built. Optional parameters named _ are never
 * read.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The primary-constructor parameters are captured for the instance's lifetime. statusProvider goes
/// to the handshake base and is read back through StatusProvider. incomingContractLogic receives
/// nearly every request. isWeb is read only by NotAllowedOnWeb. liveAppInstance is copied into both
/// SAML login contracts.
/// </summary>
public class EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance)
    : EmpowerRpcServiceHandshake(statusProvider)
{
    /// <summary>
    /// Ready is recorded on the status provider first. The web check below reads
    /// AppSettings.ClientType rather than the isWeb constructor flag, so the two are decided
    /// independently.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // For web clients only, a pending login error is then cleared through the same logic
        // removeLoginErrorAsync uses. That call's result is discarded, since readyAsync returns no
        // value.
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            await incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The pattern used by the rest of the class starts here: build the contract, wrap it, await
    /// ContractResponseAsync and return its object. ConfigureAwait(false) keeps the continuation
    /// from being posted back to a captured synchronization context.
    /// </summary>
    public async Task<object> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        return await incomingContractLogic.ContractResponseAsync(new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses SetProfileContract. Whether the profile is set or removed depends only on the
    /// wrapping logic class, here RemoveProfileContractLogic.
    /// </summary>
    public async Task<object> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // The debug line is written before this check, so a rejected web call still appears in the
        // log, followed by the warning from NotAllowedOnWeb.
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
    }

    public async Task<object> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike setAutoStartAsync and setPinCachingAsync, this setting is not gated, so web clients
    /// may change it.
    /// </summary>
    public async Task<object> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return await incomingContractLogic.ContractResponseAsync(new SetAutoSamlContractLogic(new SetAutoSamlContract
        {
            AutoSaml = autoSaml
        })).ConfigureAwait(false);
    }

    public async Task<object> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
    }

    /// <summary>
    /// The argument is ignored and the contract carries no data; the logic class alone determines
    /// the result.
    /// </summary>
    public async Task<object> verifyUserApprovalAsync(string? _ = null)
    {
        Log.Debug("VerifyUserApproval");
        return await incomingContractLogic.ContractResponseAsync(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Routes through the same SetMimeUrlContractLogic as setMimeUrlAsync but leaves AutoLogin at
    /// UrlContract's default, whereas setMimeUrlAsync sets it explicitly.
    /// </summary>
    public async Task<object> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    /// <summary>
    /// Same UrlContract shape as the two URL setters, but handled by ValidateUrlContractLogic.
    /// </summary>
    public async Task<object> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
    }

    public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return await incomingContractLogic.ContractResponseAsync(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
    }

    public async Task<object> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");
        return await incomingContractLogic.ContractResponseAsync(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the username is logged; the password goes into the contract alone. The CryptoKey from
    /// AppSettings is passed to the logic alongside the contract.
    /// </summary>
    public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        Log.Debug($"LoginCredentials with username '{username}'");
        return await incomingContractLogic.ContractResponseAsync(new LoginCredentialsContractLogic(new LoginCredentialsContract
        {
            Username = username,
            Password = password,
            RememberMe = rememberMe,
            UseStoredCredentials = useStoredCredentials
        }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
    }

    public async Task<object> loginSamlAsync(string? _ = null)
    {
        Log.Debug("LoginSaml");
        // The contract carries this instance's liveAppInstance guid taken from the constructor.
        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(new LoginSamlContract
        {
            LiveAppInstance = liveAppInstance
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same LoginSamlContractLogic as loginSamlAsync; setting SwitchUser to true is the
    /// only difference in the contract.
    /// </summary>
    public async Task<object> switchUserExternalAsync(string? _ = null)
    {
        Log.Debug($"SwitchUserExternal");
        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(new LoginSamlContract
        {
            SwitchUser = true,
            LiveAppInstance = liveAppInstance
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// The thumbprint is the only field set; the follow-up pin step below uses a different logic
    /// class on the same contract type.
    /// </summary>
    public async Task<object> loginCertificateAsync(string thumbprint)
    {
        Log.Debug($"LoginCertificate");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateContractLogic(new LoginCertificateContract
        {
            Thumbprint = thumbprint
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only Pin on LoginCertificateContract and leaves Thumbprint empty, so the pin logic
    /// works without the thumbprint being resent.
    /// </summary>
    public async Task<object> loginCertificatePinAsync(string pin)
    {
        Log.Debug($"LoginCertificatePin");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(new LoginCertificateContract
        {
            Pin = pin
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancelling reuses the pin logic rather than a separate class. The contract has CancelPin
    /// true and no Pin.
    /// </summary>
    public async Task<object> loginCertificatePinCancelAsync(string? _ = null)
    {
        Log.Debug($"LoginCertificatePinCancel");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(
            new LoginCertificateContract { CancelPin = true })).ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh has its own logic class; the contract sets only the Refresh flag.
    /// </summary>
    public async Task<object> loginCertificateRefreshAsync(string? _ = null)
    {
        Log.Debug($"loginCertificateRefresh");
        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateRefreshLogic(
            new LoginCertificateContract { Refresh = true })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaCodeAsync(string pin)
    {
        Log.Debug($"LoginMfaCode");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaCodeContractLogic(new LoginMfaCodeContract
        {
            Pin = pin
        })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaFido2Async(string? _ = null)
    {
        Log.Debug("LoginMfaFido2");
        // Starting FIDO2 sends an empty contract. The pin follow-up in loginMfaFido2PinAsync
        // reuses LoginMfaCodeContract with only Pin set.
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2ContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    public async Task<object> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin }))
            .ConfigureAwait(false);
    }

    public async Task<object> loginMfaPushAsync(string? _ = null)
    {
        Log.Debug("LoginMfaPush");
        return await incomingContractLogic.ContractResponseAsync(new LoginMfaPushContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same logic as the web-only step in readyAsync, but here the result is returned to the
    /// caller.
    /// </summary>
    public async Task<object> removeLoginErrorAsync(string? _ = null)
    {
        Log.Debug($"removeLoginError");
        return await incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
            .ConfigureAwait(false);
    }

    public async Task<object> abortProfileSelectionAsync(string? _ = null)
    {
        Log.Debug($"AbortProfileSelection");
        return await incomingContractLogic.ContractResponseAsync(new AbortProfileSelectionContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    public async Task<object> cancelAutoLoginAsync(string? _ = null)
    {
        Log.Debug($"CancelAutoLogin");
        return await incomingContractLogic.ContractResponseAsync(new CancelAutoLoginContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    public async Task<object> cancelLoginAsync(string? _ = null)
    {
        Log.Debug($"CancelLogin");
        return await incomingContractLogic.ContractResponseAsync(new CancelLoginContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous and not gated on web; it delegates directly and returns nothing.
    /// </summary>
    public void logout(string? _ = null)
    {
        Log.Debug($"Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// Suspend is awaited, while resume and quit below are synchronous. All three are rejected for
    /// web clients.
    /// </summary>
    public async Task suspendAsync(string? _ = null)
    {
        Log.Debug($"Suspend");
        NotAllowedOnWeb();
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    public void resume(string? _ = null)
    {
        Log.Debug($"Resume");
        NotAllowedOnWeb();
        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info rather than Debug. The log line is written before the web check, so a
    /// rejected quit is still recorded.
    /// </summary>
    public void quit(string? _ = null)
    {
        Log.Info("Quit request received from UI.");

        NotAllowedOnWeb();
        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// hideMessage defaults to false when the caller omits it.
    /// </summary>
    public async Task<object> respondMotdAsync(string id, bool hideMessage = false)
    {
        Log.Debug("respondMotd with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondMotdContractLogic(new MessageOfTheDayContract
        {
            Id = id,
            HideMessage = hideMessage
        })).ConfigureAwait(false);
    }

    public async Task<object> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> activateUserActionAsync(string id)
    {
        Log.Debug("activateUserAction with id: " + id);
        // Activate and deactivate share UserActionContract with only Id set; the logic class alone
        // decides the direction.
        return await incomingContractLogic.ContractResponseAsync(new ActivateActionContractLogic(new UserActionContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> deactivateUserActionAsync(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new DeactivateActionContractLogic(new UserActionContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondMessageAsync(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondMessageContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondReasonAsync(string id, string reason)
    {
        // Both id and the reason text are logged in full. Most other respond methods log only the
        // id.
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return await incomingContractLogic.ContractResponseAsync(new RespondReasonContractLogic(new RespondReasonContract
        {
            Id = id,
            Reason = reason,
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// The password is not logged; only the id is.
    /// </summary>
    public async Task<object> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug("RespondRenewCredentials with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract
        {
            Id = id,
            Password = password
        })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCertificateAsync(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificateContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        // The pin goes only into the contract and is never logged. The MFA and FIDO2 pin methods
        // below follow the same rule.
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract
        {
            Id = id,
            Pin = pin
        })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewExternalAsync(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewExternalContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaContractLogic(new RespondMfaContract
        {
            Id = id,
            Pin = pin
        })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2Async(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2ContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2PinContractLogic(new RespondMfaContract
        {
            Id = id,
            Pin = pin
        })).ConfigureAwait(false);
    }

    public async Task<object> respondMfaPushAsync(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        // The push response uses UserActionContract rather than RespondGenericContract, though
        // only Id is set in both.
        return await incomingContractLogic.ContractResponseAsync(new RespondMfaPushContractLogic(new UserActionContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordContractLogic(new RespondCredentialsContract
        {
            Id = id,
            Password = password
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Two overloads share this name. This single-argument form uses the plain certificate logic.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// The form with a pin uses the pin logic. Both overloads log identical text, so the log alone
    /// cannot tell which one ran.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract
        {
            Id = id,
            Pin = pin
        })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug("respondReconnectFallbackProfile with id: " + id);
        // The wrapping classes here and in the cancel variant below have no ContractLogic suffix
        // but are passed to ContractResponseAsync in the same way.
        return await incomingContractLogic.ContractResponseAsync(new RespondReconnectFallbackProfile(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new RespondCancelReconnectFallbackProfile(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no id and sends an empty contract, unlike the profile configuration update below,
    /// which carries an id.
    /// </summary>
    public async Task<object> respondClientUpdateAsync(string? _ = null)
    {
        Log.Debug("respondClientUpdate");
        return await incomingContractLogic.ContractResponseAsync(new RespondClientUpdateContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    public async Task<object> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return await incomingContractLogic.ContractResponseAsync(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract
        {
            Id = id
        })).ConfigureAwait(false);
    }

    public async Task<object> triggerUserActionBackAsync(string id)
    {
        // The log text reads respondUserActionBack rather than the method's name, so search logs
        // for that text.
        Log.Debug("respondUserActionBack");
        return await incomingContractLogic.ContractResponseAsync(new RespondUserActionBackLogic(new RespondGenericContract { Id = id })).ConfigureAwait(false);
    }

    public async Task<object> appTriggeredAsync(string id)
    {
        Log.Debug("appTriggered with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// id is optional; when omitted, null is copied into AppCancelledContract as-is and the log
    /// shows an empty id.
    /// </summary>
    public async Task<object> appCancelledAsync(string? id = null)
    {
        Log.Debug("respondAppCancelled with id: " + id);
        return await incomingContractLogic.ContractResponseAsync(new AppCancelledContractLogic(new AppCancelledContract { Id = id })).ConfigureAwait(false);
    }

    /// <summary>
    /// Bypasses contract logic and is not gated on web. The string comes straight from
    /// StatusProvider.SaveLogsAsync.
    /// </summary>
    public async Task<string> saveLogs(string? _ = null)
    {
        Log.Debug("saveLogs");
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    public async Task<object> getEntitlementsAsync(string? _ = null)
    {
        Log.Debug("getEntitlements");
        return await incomingContractLogic.ContractResponseAsync(new GetEntitlementsContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// All five values are copied into the contract, but browser and host are left out of the log
    /// line.
    /// </summary>
    public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return await incomingContractLogic.ContractResponseAsync(new SetSystemInformationContractLogic(new SetSystemInformationContract
        {
            Locale = locale,
            Os = os,
            DeviceId = deviceId,
            Browser = browser,
            Host = host
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// This method and the two below return void and call the StatusProvider directly, with no web
    /// gate.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug($"Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    public void setNoIntroMessage()
    {
        Log.Debug($"setNoIntroMessage received");
        // Always passes true; no method in this class sets the flag back.
        StatusProvider.SetNoIntroMessage(true);
    }

    public void reloadWebProfiles()
    {
        // Logged at Warn on every call so that any use outside debugging stands out in the logs.
        Log.Warn($"reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Returns at once when isWeb is false. Otherwise it logs a warning and throws, and because
    /// every caller runs it before building a contract, a rejected call has no effect beyond the
    /// log lines.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!isWeb)
            return;

        Log.Warn($"Web Client attempted an API that is not allowed.");
        // The exception carries the message "Not allowed" and FunctionErrorReturnCode. The
        // (object?)null cast selects the constructor overload that takes error data and supplies
        // none.
        throw new RemoteInvocationException("Not allowed", EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, (object?)null);
    }
}
