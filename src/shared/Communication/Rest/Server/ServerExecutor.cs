/*
 * Turns an HTTP request into a call on a REST service and its result into a response. Execute
 * checks the content type through the subclass, builds a method name from the verb and path,
 * checks the path with the service, runs the call, and serializes the result as JSON. The Service
 * field must be set by the subclass before Execute runs.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;
using Method = Shared.Http.Header.MethodConverter;

namespace Shared.Communication.Rest.Server
{
    public abstract class ServerExecutor
    {
        protected IRestServerService Service;
        protected abstract string ContentType { get; }

        protected abstract bool IsInvalidContentType(string contentType);

        public async Task<HttpResponse> Execute(HttpRequest request)
        {
            // A request without a Content-Type header is judged by the executor's own type, so it
            // passes.
            var contentType = ContentType;
            if (request?.Headers == null)
            {
                return null;
            }
            if (request.Headers.Exists("Content-Type"))
            {
                contentType = request.Headers.GetString("Content-Type");
            }
            if (IsInvalidContentType(contentType))
            {
                Log.Warn("Illegal content-type: " + contentType);
                // A wrong content type is answered with 500, not 415.
                return CreateJsonResponse(new HttpResponseCode(500), "Internal Server Error", string.Empty);
            }
            // Example: GET on "/status" becomes "get_status"; Substring(1) drops the leading
            // slash.
            var methodName = Method.MethodToString(request.Method).ToLower() + "_" + request.Path.Uri.Substring(1);
            if (!Service.PathIsAllowed(request.Path))
            {
                var headers = CreateHeaders("application/text");
                return new HttpResponse(headers, new HttpResponseCode(404), "Not Found", "Not Found", "HTTP/1.1");
            }
            Log.Debug($"Executing {methodName}");
            var resultObject = await Service.Execute(methodName, request);
            if (resultObject is HttpResponse httpResponse)
            {
                // A service can return its own HttpResponse, which is sent unchanged.
                return httpResponse;
            }
            var jsonResultString = Serializer.ToJson(resultObject);
            // A null or empty-string result is sent with no body and status 204.
            if (resultObject is null or string {Length: 0})
            {
                jsonResultString = null;
            }

            var code = new HttpResponseCode(200);
            if (string.IsNullOrEmpty(jsonResultString))
            {
                code = new HttpResponseCode(204);
            }
            // The reason text stays "OK" even when the code is 204.
            return CreateJsonResponse(code, "OK", jsonResultString);
        }

        private static HttpResponse CreateJsonResponse(HttpResponseCode code, string codeText, string jsonBody)
        {
            var headers = CreateHeaders("application/json");
            return new HttpResponse(headers, code, codeText, jsonBody, "HTTP/1.1");
        }

        private static HttpHeaderDictionary CreateHeaders(string mimeType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", mimeType);
            return headers;
        }
    }
}
