namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 402 Payment Required: no valid license.
/// </summary>
public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string body, string message) : base(402, body, message)
    {
    }
}
