using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// On-boarding OTP failed because the initial authentication has expired; the user has to log in again.
    /// </summary>
    public class OnBoardingLoginException : Exception
    {
        public OnBoardingLoginException() : base("The initial authentication for on-boarding has expired.")
        {
        }
    }
}
