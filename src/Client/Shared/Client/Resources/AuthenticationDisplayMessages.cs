/*
 * Supplies the authentication failure text, which defaults to the localized credentials message;
 * subclasses override it.
 */
namespace Shared.Client.Resources;

public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => DisplayMessages.CredentialsFailed;
}
