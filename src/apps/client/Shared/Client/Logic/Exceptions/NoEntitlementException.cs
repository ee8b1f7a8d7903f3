/*
 * Has no message or inner exception; its type alone tells handlers what happened.
 */
using System;

namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException : Exception
{
    public NoEntitlementException()
    {
    }
}
