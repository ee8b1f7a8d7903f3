using System;

namespace Shared.Client.Url
{
    /// <summary>
    /// A profile link that cannot be used; <see cref="UserFriendlyError"/> is the text for the UI.
    /// </summary>
    public class UrlException : Exception
    {
        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }

        public string UserFriendlyError { get; }
    }
}
