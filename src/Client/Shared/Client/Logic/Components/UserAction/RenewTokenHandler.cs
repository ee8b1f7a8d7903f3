using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

public class RenewTokenHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    private ProviderHandler? _providerHandler;
    private System.Action? _done;
    private RenewUserAction? _renewUserAction;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is not TokenRenewalConsumable tokenRenewalConsumable || _renewUserAction != null)
            return;

        _done = tokenRenewalConsumable.Done;
        _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

        if (_providerHandler == null)
            return;

        _renewUserAction = _providerHandler.CreateRenewAction();
        await RequestActionAsync(_renewUserAction, props).ConfigureAwait(false);

        if (_providerHandler is IAutoAuth { AutoAuth: true })
            await _renewUserAction.SubmitAsync().ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not RenewUserAction)
            return;

        switch (action)
        {
            case RenewCredentialsAction credentialsAction:
                if (_providerHandler!.Provider is CredentialProvider creds)
                    creds.Credentials = new Credentials(creds.Credentials.Username, credentialsAction.Password);
                break;
            case RenewCertificatePinAction renewCertificatePinAction:
                if (_providerHandler!.Provider is CertificateProvider cert)
                    cert.RenewalPin = renewCertificatePinAction.Pin.ToSecureString();
                break;
            case RenewCertificateAction:
                await _providerHandler!.RenewTokenAsync(() => Task.CompletedTask).ConfigureAwait(false);
                break;
            case RenewSamlTokenAction or RenewOidcTokenAction:
                await HandleExternalAsync(action).ConfigureAwait(false);
                return;
        }

        _done!();
    }

    private async Task HandleExternalAsync(IUserAction action)
    {
        await _providerHandler!.RenewTokenAsync(async () =>
        {
            _providerHandler?.CleanUp();
            await Logic.RequestNewInputAsync(_renewUserAction!, true).ConfigureAwait(false);
            _done!();
        }).ConfigureAwait(false);

        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public async Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        if (_renewUserAction == null)
            return;

        if (errorMessage != null)
        {
            _renewUserAction.ErrorMessage = errorMessage;
            await Logic.RequestNewInputAsync(_renewUserAction).ConfigureAwait(false);
            return;
        }

        await ShowSuccessfulFeedbackAsync(_renewUserAction).ConfigureAwait(false);

        _renewUserAction = null;
        _done = null;

        CleanUpProviderHandler();
    }

    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
