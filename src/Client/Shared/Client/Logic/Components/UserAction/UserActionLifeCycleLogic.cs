using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;
using IdentityProvider = Shared.Client.Logic.IdentityProviders.IdentityProvider;
using IDeviceClaimsHandler = Shared.Client.DeviceClaims.Interfaces.IDeviceClaimsHandler;

namespace Shared.Client.Logic.Components.UserAction;

public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IAsyncDisposable
{
    private readonly SemaphoreSlim _consumeLock = new SemaphoreSlim(1, 1);
    private readonly IActionCenter _actionCenter;
    private readonly IdentityProvider _identityProvider;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly Queue<IUserAction> _actionProcessingQueue;
    private readonly List<UserActionLifeCycleHandler> _handlers;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly RenewTokenHandler _renewTokenHandler;
    private readonly PasswordRemedyHandler _passwordRemedyHandler;
    private readonly ITokenProvider _tokenProvider;
    private readonly ControllerUrl _loginDataControllerUrl;
    private IUserActionEndListener? _userActionEndListener;
    public Fido2Handler Fido2Handler { get; }

    public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IDeviceClaimsHandler deviceClaimsHandler, ProviderHandlerFactory providerHandlerFactory, Fido2Handler fido2Handler, ITokenProvider tokenProvider, App.Interfaces.ISettingsManager settingsManager, ControllerUrl loginDataControllerUrl)
    {
        _identityProvider = identityProvider;
        _remedyActionHandler = remedyActionHandler;
        _actionCenter = actionCenter;

        _actionProcessingQueue = new Queue<IUserAction>();
        _providerHandlerFactory = providerHandlerFactory;
        Fido2Handler = fido2Handler;
        _tokenProvider = tokenProvider;
        _loginDataControllerUrl = loginDataControllerUrl;
        _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdatedAsync;

        OtpRemedyHandler otpRemedyHandler = new OtpRemedyHandler(this);
        DisplayMessageRemedyHandler displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
        ReasonRemedyHandler reasonRemedyHandler = new ReasonRemedyHandler(this, deviceClaimsHandler);
        _passwordRemedyHandler = new PasswordRemedyHandler(this);
        _renewTokenHandler = new RenewTokenHandler(this);
        MfaRenewalHandler mfaRenewalHandler = new MfaRenewalHandler(this);
        PasswordWarningRemedyHandler passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
        MOTDHandler motdHandler = new MOTDHandler(this, settingsManager);
        UnsupportedShortcutHandler unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);
        ProfileConfigurationUpdateHandler profileConfigurationUpdateHandler = new ProfileConfigurationUpdateHandler(this);
        _handlers = [otpRemedyHandler, displayMessageRemedyHandler, reasonRemedyHandler, _passwordRemedyHandler, _renewTokenHandler, mfaRenewalHandler, passwordWarningRemedyHandler, motdHandler, unsupportedShortcutHandler, profileConfigurationUpdateHandler];
    }

    private async Task OnEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            await ConsumeAsync(new MotdConsumable(_loginDataControllerUrl!.Url.Host, authorizationData.MessageOfTheDay));
        }
    }

    public async Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties? props)
    {
        await ConsumeAsync(userActionConsumable, props);
        lock (_actionCenter)
        {
            TryRemoveExisting();
            _userActionEndListener = userActionListener;
        }
    }

    public async Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumables, IUserActionEndListener userActionListener, ConsumableProperties props)
    {
        foreach (var userActionConsumable in userActionConsumables)
        {
            await ConsumeAsync(userActionConsumable, props);
            if (props.ShowFullscreen)
                props.ShowFullscreen = false;
        }

        lock (_actionCenter)
        {
            TryRemoveExisting();
            _userActionEndListener = userActionListener;
        }
    }

    public void TryRemoveExisting()
    {
        lock (_actionCenter)
        {
            _userActionEndListener = null;
        }
    }

    public void FinishUserActionListener()
    {
        lock (_actionCenter)
        {
            _userActionEndListener?.UserActionFinished();
            _userActionEndListener = null;
        }
    }

    public async Task ConsumeAsync(List<IConsumable> consumables, ConsumableProperties? props = null)
    {
        foreach (var consumable in consumables.ToArray())
        {
            await ConsumeAsync(consumable, props);
        }

        consumables.Clear();
    }

    public async Task ConsumeAsync(IConsumable action)
    {
        await ConsumeAsync(action, null);
    }

    public async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        foreach (var handler in _handlers)
        {
            await _consumeLock.WaitAsync();
            try
            {
                await handler.ConsumeAsync(action, props);
            }
            finally
            {
                _consumeLock.Release();
            }
        }
    }

    public async Task ProcessAsync()
    {
        if (_actionProcessingQueue.Count <= 0)
            return;

        var action = _actionProcessingQueue.Dequeue();
        Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

        await RemoveErrorAsync(action).ConfigureAwait(false);

        Log.Debug($"Processing '{action.PrintClassName()}'");

        foreach (var handler in _handlers)
        {
            await handler.ProcessAsync(action);
        }
    }

    private async Task RemoveErrorAsync(IAction action)
    {
        action.RemoveErrorMessage();
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }
    public bool GetActionWithLock(string id, out IUserAction? existingUserAction)
    {
        lock(_actionCenter)
        {
            existingUserAction = _actionCenter.GetUserActionFromId(id);
            return existingUserAction is not null;
        }
    }

    public void EnqueueAction(IUserAction action)
    {
        _actionProcessingQueue.Enqueue(action);
    }

    public async Task RequestNewInputAsync(IAction action, bool processing = false)
    {
        if (action is IUserAction userAction)
        {
            userAction.Processing = processing;
        }
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    public async Task RemoveRequestAsync(IAction action)
    {
        await _actionCenter.RemoveRequestAsync(action, false).ConfigureAwait(false);
    }

    public async Task RemoveRequestsAsync(Type type)
    {
        var actions = _actionCenter.GetPendingConsumerActions();
        foreach (var action in actions.Where(action => action.GetType() == type))
        {
            await _actionCenter.RemoveRequestAsync(action, false).ConfigureAwait(false);
        }
    }

    public ProviderHandler? CreateProviderHandler(IdentityProvider? provider, bool isRemedy) => _providerHandlerFactory.CreateProviderHandler(provider, isRemedy);

    public ProviderHandler? CreateProviderHandler(Guid providerId)
    {
        IdentityProvider? provider = null;
        if (providerId != Guid.Empty)
        {
            var providerContract = _remedyActionHandler.FetchIdentityProviderById(providerId);
            if (providerContract != null)
            {
                provider = IdentityProvider.CreateDefaultProviderFromContract(providerContract);
                if (provider.Name == _identityProvider.Name && provider.Type == _identityProvider.Type)
                    provider = _identityProvider;
            }
        }
        else
        {
            provider = _identityProvider;
        }

        if (provider == null)
        {
            Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
            return null;
        }

        return _providerHandlerFactory.CreateProviderHandler(provider, isRemedy: true);
    }

    public async Task ValidateOtpAsync(OtpRequestInformation otpInfo, Func<bool> isCanceled)
    {
        await _remedyActionHandler.ValidateOtpAsync(_identityProvider, otpInfo, isCanceled);
    }

    public void ResetConnection()
    {
        _remedyActionHandler.ResetConnection();
    }

    public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
    }

    public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage? errorMessage)
    {
        return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
    }

    public async Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        await _renewTokenHandler.TokenRenewalResultAsync(errorMessage).ConfigureAwait(false);
    }

    public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
    {
        try
        {
            otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
            return true;
        }
        catch (ErrorMessageException e)
        {
            otpSeed = null!;
            Log.Warn("Failed to initialize MFA. Reason: " + e.ErrorMessage.Message);
            return false;
        }
    }

    public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        return await _remedyActionHandler.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _renewTokenHandler.CleanUpProviderHandler();
        await _passwordRemedyHandler.CleanUpProviderHandlerAsync().ConfigureAwait(false);
        _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdatedAsync;
    }
}
