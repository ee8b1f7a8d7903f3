/*
 * A message-only CryptographicException subtype, so callers can catch it apart from other
 * cryptographic errors.
 */
#nullable enable

using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions;

public class CryptographicCachedPinException : CryptographicException
{
    public CryptographicCachedPinException(string message) : base(message)
    {
    }
}
