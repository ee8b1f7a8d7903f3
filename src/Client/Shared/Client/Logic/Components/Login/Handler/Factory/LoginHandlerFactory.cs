/*
 * Builds login handlers. The shared collaborators are injected once through the constructor and
 * handed on to each handler it creates. CreateFromProvider lets the identity provider on the login
 * data build its own handler. The on-boarding path instead picks a handler from the runtime type
 * of the on-boarding OTP seed: push, FIDO2, or a code-entry handler for anything else. Only the
 * FIDO2 branch awaits, because that handler is reset asynchronously before it is returned.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IActionCenter _actionCenter;
        private readonly AppSettings _appSettings;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly Fido2Handler _fido2Handler;

        public LoginHandlerFactory(
            ProviderHandlerFactory providerHandlerFactory,
            IActionCenter actionCenter,
            AppSettings appSettings,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            ControllerLoginApi controllerLoginApi,
            Fido2Handler fido2Handler)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _actionCenter = actionCenter;
            _appSettings = appSettings;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _controllerLoginApi = controllerLoginApi;
            _fido2Handler = fido2Handler;
        }

        /// <summary>
        /// The provider decides which handler type to build; this method only supplies the shared
        /// dependencies plus the login data.
        /// </summary>
        public ILoginHandler CreateFromProvider(LoginData loginData)
        {
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
        }

        public async Task<ConnectLoginHandler<Client.Logic.Components.Ui.ProviderActions.OnBoardingOtpAction>> CreateOnBoardingOtpLoginHandlerAsync(LoginData loginData)
        {
            // Type patterns never match null, so a missing seed skips both checks below.
            if (loginData.OnBoardingOtpSeed is PushOtp)
            {
                return new OnboardingOtpPushLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
            }

            if (loginData.OnBoardingOtpSeed is FIDO2Otp)
            {
                return await OnboardingOtpFido2LoginHandler.CreateAsync(_actionCenter, _appSettings, _controllerLoginApi, _fido2Handler, loginData).ConfigureAwait(false);
            }

            // Fallback for every other seed type and for a null seed, for example a seed that is
            // neither PushOtp nor FIDO2Otp.
            return new OnboardingOtpLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
        }
    }
}
