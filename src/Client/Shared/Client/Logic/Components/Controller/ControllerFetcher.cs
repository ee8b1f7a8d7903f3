using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.GetClaimsToken;
using System;
using System.Net.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.RestApi.Types;
using Shared.Client.Logic.UserPreferences.Types;
using Shared.Client.Logic.Utils;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Encryption;
using Shared.Encryption.AES;
using Shared.Encryption.Base64;
using Shared.Encryption.Exceptions;
using Shared.Geo;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using HttpRequestException = Shared.Http.Exceptions.HttpRequestException;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received."); 
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                
                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);
                
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);

                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
