namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
///     Provider supports automatically triggering authentication, e.g. will open browser for SAML/OIDC or send push for
///     DUO
/// </summary>
public interface IAutoAuth
{
    bool AutoAuth { get; }
}

/// <summary>
///     Provider supports remembering session beyond app termination
/// </summary>
public interface IRememberMe
{
    /// <summary>
    /// Settable so the user's choice can be applied to the provider.
    /// </summary>
    bool RememberMe { get; set; }
}
