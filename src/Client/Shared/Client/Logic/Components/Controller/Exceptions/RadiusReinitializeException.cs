using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// A RADIUS challenge was rejected; the OTP seed has to be initialized again.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(Exception innerException, string extraMessage)
            : base(innerException?.Message, innerException)
        {
            ExtraMessage = extraMessage;
        }

        public string ExtraMessage { get; }
    }
}
