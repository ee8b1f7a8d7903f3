/*
 * Receives SAML responses posted to the client's HTTP server at '/saml' or '/saml/'. Execute
 * answers 404 for methods that do not start with 'post_saml'. It parses the body and answers 400
 * when the SAMLResponse field is missing or empty. A present value is wrapped in a
 * SamlTokenContract and passed to OnSamlTokenReceivedAsync, and after the subscribers finish a
 * translated HTML page is returned with status 200.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Shared.Client.Events;
using Shared.Client.Resources;
using Shared.Client.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

public class SamlService : ExternalProviderService
{
    public event Func<SamlTokenContract, Task>? OnSamlTokenReceivedAsync;

    public SamlService(bool autoSaml) : base(autoSaml)
    {
    }

    public override bool PathIsAllowed(HttpUri path)
    {
        return path.Uri is "/saml/" or "/saml";
    }

    public override async Task<object> Execute(string methodName, HttpRequest request)
    {
        // The comparison is ordinal, so the prefix must match exactly, including case.
        if (!methodName.StartsWith("post_saml", StringComparison.Ordinal))
        {
            return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404), "Not Found", "Not Found");
        }
        // The body is parsed in query-string form; for example, 'SAMLResponse=abc&RelayState=x'
        // yields 'abc' for the field read next.
        NameValueCollection queryParams = HttpUtility.ParseQueryString(request.Body);
        string? samlResponse = queryParams.Get("SAMLResponse");
        if (string.IsNullOrEmpty(samlResponse))
        {
            return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "SAML Response may not be empty");
        }

        return await PostSamlAsync(samlResponse).ConfigureAwait(false);
    }

    private async Task<HttpResponse?> PostSamlAsync(string samlResponse)
    {
        if (OnSamlTokenReceivedAsync is not null)
        {
            SamlTokenContract contract = new() { SAMLResponse = samlResponse };
            await OnSamlTokenReceivedAsync.InvokeAsync(contract).ConfigureAwait(false);
            return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
        }

        // With no subscriber, the token is dropped, a warning is logged and null is returned
        // instead of a response.
        Log.Warn("Received a SAML token unexpectedly.");
        return null;
    }
}
