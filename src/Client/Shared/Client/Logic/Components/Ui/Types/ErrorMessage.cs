using System;

namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// Represents an error message to display to the user for a failed request
    /// </summary>
    public class ErrorMessage
    {
        public ErrorMessage(string message, int code = 0)
        {
            Message = message;
            Code = code;
        }

        /// <summary>
        /// The message
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// The error code
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// A null string converts to a null ErrorMessage, not to an instance. An empty string gives
        /// an instance for which HasError is false.
        /// </summary>
        public static implicit operator ErrorMessage(string message) => message == null ? null : new ErrorMessage(message);

        /// <summary>
        /// The message as a string
        /// </summary>
        public override string ToString()
        {
            // Never returns null; a null Message becomes "".
            return String.IsNullOrEmpty(Message) ? "" : Message;
        }
    }

    public static class ErrorMessageExtensions
    {
        /// <summary>
        /// A null instance and an empty message both count as no error.
        /// </summary>
        public static bool HasError(this ErrorMessage errorMessage) => !String.IsNullOrEmpty(errorMessage?.Message);
    }
}
