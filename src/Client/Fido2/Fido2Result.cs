namespace Shared.FIDO2;

/// <summary>
/// Outcome of one FIDO2 registration or assertion: the authenticator response or an error.
/// </summary>
public class Fido2Result
{
    public string Response { get; set; }

    public Fido2Error Error { get; set; }
}
