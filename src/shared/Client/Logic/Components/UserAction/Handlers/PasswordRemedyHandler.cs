/*
 * Turns password remedy consumables into provider-specific enter-password requests and checks the
 * answers the user gives back. ConsumeAsync builds the request through a provider handler.
 * ProcessAsync later sends each answered action, by its type, to a handler that builds an
 * EnterPasswordInfo from typed credentials, a certificate signature or a renewed SAML or OIDC
 * token. Every path ends in ValidateEnterPasswordAsync or in a new input request that carries an
 * error. The _providerHandler field is shared by the external-token path and the cancel callback,
 * and it is released and cleared before each reuse.
 */
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// Provider handler held during an external token renewal; it is assigned only in
    /// HandleEnterPasswordExternalResultAsync and released through CleanUpProviderHandlerAsync.
    /// </summary>
    private ProviderHandler? _providerHandler;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyEnterPassword enterPassword)
        {
            var providerHandler = Logic.CreateProviderHandler(enterPassword.RemedyProperties.ProviderId);
            // When no handler exists for the provider id, no request is shown and the method
            // returns without doing anything.
            if (providerHandler is null)
            {
                return;
            }
            var passwordAction = providerHandler.CreateEnterPasswordAction(enterPassword.ActionIdentifier,
                enterPassword.Message, enterPassword.RemedyProperties, enterPassword.GroupId);
            await RequestActionAsync(passwordAction, props).ConfigureAwait(false);
            // Cancelling the request runs CleanUpProviderHandlerAsync, which releases any provider
            // handler held in _providerHandler.
            passwordAction.OnCancelAsync += CleanUpProviderHandlerAsync;
        }
        
    }

    /// <summary>
    /// Repeated calls are harmless: with no handler held it only leaves the field null, so it can
    /// run from the cancel event and from several points of the external path.
    /// </summary>
    public Task CleanUpProviderHandlerAsync()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        return Task.CompletedTask;
    }

    private async Task HandleEnterPasswordExternalResultAsync(EnterPasswordExternalAction action)
    {
        // Any handler left from an earlier attempt is released before a fresh one is created for
        // this provider.
        await CleanUpProviderHandlerAsync().ConfigureAwait(false);
        _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);
        try
        {
            if (_providerHandler is not null)
            {
                // The callback passed here reads the token from the handler's provider, releases
                // the handler, and only then validates.
                await _providerHandler.RenewTokenAsync(async () =>
                {
                    var samlProvider = _providerHandler?.Provider as SamlProvider;
                    var oidcProvider = _providerHandler?.Provider as OidcProvider;
                    // Example: a SAML provider whose Token is null makes both sides true, because
                    // the OIDC cast is null and null != true, so an internal error is shown. An
                    // OIDC provider with HasTokens true makes the right side false, so the code
                    // goes on.
                    if (samlProvider?.Token == null && oidcProvider?.HasTokens != true)
                    {
                        await CleanUpProviderHandlerAsync().ConfigureAwait(false);
                        action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                        await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
                        return;
                    }

                    EnterPasswordInfo? info = null;
                    if (samlProvider is not null)
                    {
                        info = EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token!);
                    }
                    else if (oidcProvider is not null)
                    {
                        info = EnterPasswordInfo.Oidc(action.RemedyProperties, oidcProvider.IdToken!);
                    }

                    // The token is already captured in info, so the handler can be released before
                    // validation starts.
                    await CleanUpProviderHandlerAsync().ConfigureAwait(false);
                    if (info is null)
                    {
                        return;
                    }

                    // New input is requested with the flag true before validation, which may then
                    // show success or request input again with an error.
                    await Logic.RequestNewInputAsync(action, true).ConfigureAwait(false);
                    await ValidateEnterPasswordAsync(action, info).ConfigureAwait(false);
                }, null, false, false).ConfigureAwait(false);
            }
        }
        catch (ErrorMessageException e)
        {
            // A renewal that throws ErrorMessageException puts its message on the action, where
            // the request below carries it.
            Log.Warn($"SAML token renewal failed '{e.Message}'");
            action.ErrorMessage = e.ErrorMessage;
        }

        // Reached once the renewal call returns or throws; it requests input again with the flag
        // false, carrying any error message set above.
        await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
    }


    private async Task HandleEnterPasswordCredentialResultAsync(EnterPasswordCredentialsAction credentialsAction)
    {
        var info = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
        await ValidateEnterPasswordAsync(credentialsAction, info).ConfigureAwait(false);
    }

    private async Task HandleEnterPasswordCertificateResultAsync(EnterPasswordCertificateAction certificationAction)
    {
        try
        {
            // The signed-data function is created inside the try. Cryptographic errors raised
            // while building it or during validation therefore become an error message on the
            // action and a new input request, instead of escaping the method.
            var info = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction());
            await ValidateEnterPasswordAsync(certificationAction, info).ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            // A cached-PIN failure gets the fixed invalid-PIN message, while other cryptographic
            // errors below show the exception's own text.
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction, false).ConfigureAwait(false);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction, false).ConfigureAwait(false);
        }
    }

    private async Task HandleEnterPasswordCertificatePinResultAsync(EnterPasswordCertificatePinAction certificationAction)
    {
        try
        {
            // Same flow as the certificate path, except that the PIN the user typed is passed into
            // the signed-data function.
            var info = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction(certificationAction.Pin));
            await ValidateEnterPasswordAsync(certificationAction, info).ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction, false).ConfigureAwait(false);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction, false).ConfigureAwait(false);
        }
    }

    private async Task ValidateEnterPasswordAsync(IUserAction enterPasswordAction,
        EnterPasswordInfo enterPasswordInfo)
    {
        // On success the user sees confirmation feedback. On failure the error from validation is
        // attached and the same action is shown again for new input.
        if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
        {
            await ShowSuccessfulFeedbackAsync(enterPasswordAction).ConfigureAwait(false);
        }
        else
        {
            enterPasswordAction.ErrorMessage = errorMessage;
            await Logic.RequestNewInputAsync(enterPasswordAction, false).ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // Each answered action type goes to its own result handler; an action of any other type is
        // ignored.
        if (action is EnterPasswordCredentialsAction enterPasswordAction)
        {
            await HandleEnterPasswordCredentialResultAsync(enterPasswordAction).ConfigureAwait(false);
        }

        if (action is EnterPasswordExternalAction enterPasswordSamlAction)
        {
            await HandleEnterPasswordExternalResultAsync(enterPasswordSamlAction).ConfigureAwait(false);
        }

        if (action is EnterPasswordCertificateAction enterPasswordCertificateAction)
        {
            await HandleEnterPasswordCertificateResultAsync(enterPasswordCertificateAction).ConfigureAwait(false);
        }

        if (action is EnterPasswordCertificatePinAction enterPasswordCertificatePinAction)
        {
            await HandleEnterPasswordCertificatePinResultAsync(enterPasswordCertificatePinAction)
                .ConfigureAwait(false);
        }
    }
}
