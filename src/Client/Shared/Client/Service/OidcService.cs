using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using Shared.Client.Events;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

/// <summary>
/// The OIDC redirect URI of the local listener: the IdP sends the browser to GET /oidc?code=..&amp;state=..
/// (or ?error=..&amp;state=..), whose parameters go to the waiting handler.
/// </summary>
public class OidcService : ExternalProviderService
{
    public event Func<NameValueCollection, Task>? OnOidcResponseReceivedAsync;

    public OidcService(bool autoSaml) : base(autoSaml)
    {
    }

    public override bool PathIsAllowed(HttpUri path)
    {
        return path.Uri.Split('?')[0] is "/oidc" or "/oidc/";
    }

    public override async Task<object> Execute(string methodName, HttpRequest request)
    {
        if (!methodName.StartsWith("get_oidc", StringComparison.Ordinal))
        {
            return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404), "Not Found", "Not Found");
        }
        var query = request.Path.Uri.Contains('?') ? request.Path.Uri.Substring(request.Path.Uri.IndexOf('?') + 1) : string.Empty;
        NameValueCollection parameters = HttpUtility.ParseQueryString(query);
        if (string.IsNullOrEmpty(parameters.Get("state")))
        {
            return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "The OIDC state may not be empty");
        }
        if (OnOidcResponseReceivedAsync is null)
        {
            Log.Warn("Received an OIDC response unexpectedly.");
            return null;
        }
        await OnOidcResponseReceivedAsync.InvokeAsync(parameters).ConfigureAwait(false);
        return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
    }
}
