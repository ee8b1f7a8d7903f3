/*
 * A plain Exception subtype that takes only a message, so handlers can catch it by type.
 */
using System;

namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message) : base(message)
    {
    }
}
