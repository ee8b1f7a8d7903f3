using System.Net;
using System.Threading.Tasks;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Events
{
    /// <summary>
    /// Base of the local HTTP services that receive the result of an external (browser) sign-in, e.g. the SAML POST.
    /// </summary>
    public abstract class ExternalProviderService : IRestServerService
    {
        private readonly bool _autoSaml;

        protected ExternalProviderService(bool autoSaml)
        {
            _autoSaml = autoSaml;
        }

        public virtual bool PathIsAllowed(HttpUri path)
        {
            return false;
        }

        public virtual Task<object> Execute(string methodName, HttpRequest request)
        {
            return Task.FromResult<object>(null);
        }

        public static HttpHeaderDictionary GetContentTypeHeaders(string contentType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", contentType);
            return headers;
        }

        /// <summary>
        /// The page shown in the browser after a successful sign-in, in the user's language. With automatic sign-in
        /// the page closes itself.
        /// </summary>
        public string TranslatedHtmlResponse()
        {
            var title = WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseTitle);
            var authenticated = WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated);
            var closeWindow = WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseCloseWindow);
            var close = WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseClose);
            var onLoad = _autoSaml ? " onload=\"window.close()\"" : string.Empty;

            return "<!DOCTYPE html>\n" +
                   "<html>\n" +
                   $"<head><meta charset=\"UTF-8\"><title>{title}</title></head>\n" +
                   $"<body{onLoad}>\n" +
                   $"<h1>{authenticated}</h1>\n" +
                   $"<p>{closeWindow}</p>\n" +
                   $"<button onclick=\"window.close()\">{close}</button>\n" +
                   "</body>\n" +
                   "</html>\n";
        }
    }
}
