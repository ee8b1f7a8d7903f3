/*
 * Sends JSON or multipart requests over one HTTP connection, which it owns and disposes. Request
 * serializes the payload to UTF-8 JSON, adds default Accept, charset and User-Agent headers before
 * the caller's headers, and deserializes a non-empty reply. UploadAsync buffers a file into a
 * multipart form and posts it. Both go through SendRequest, which times each call and logs host,
 * path and duration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;
using HttpMethod = Shared.Http.Header.HttpMethod;
using Method = Shared.Http.Header.MethodConverter;

namespace Shared.Communication.Rest
{
    public class RestBase : IDisposable
    {
        /// <summary>
        /// Wraps the deserialized reply, which is default(T) when the response body is empty.
        /// </summary>
        public class JsonRestResult<TContractType>
        {
            public TContractType JsonObject { get; set; }
        }

        private readonly HttpConnection _connection;
        private readonly HttpMimeType _contentType;
        private readonly string _clientVersion;

        public RestBase(HttpConnection connection)
        {
            _connection = connection;
            _contentType = new HttpMimeType("application/json; charset=utf-8");
            // The version can be null, in which case the User-Agent ends with a bare slash.
            _clientVersion = ApplicationVersion.Current()?.Version;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location, object postData, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            // A null payload is sent as a zero-byte body, not as the JSON literal null.
            var requestDataString = string.Empty;
            var uri = new HttpUri(location);
            if (postData != null)
            {
                requestDataString = Serializer.ToJson(postData);
            }

            var requestData = Encoding.UTF8.GetBytes(requestDataString);

            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Accept-Charset", "utf-8");
            headers.Add("User-Agent", "EvsatixClient/" +  _clientVersion);
            foreach (var header in dictionary.Headers)
            {
                headers.Add(header.Key, header.Value);
            }

            var response = SendRequest(method, uri, _contentType, requestData, headers, extraTimeout);

            // An empty body gives default(TContractType), so reference types come back as null
            // rather than throwing.
            TContractType reply = response.Body.Length > 0 ? Serializer.ToObject<TContractType>(response.Body) : default(TContractType);

            return new JsonRestResult<TContractType> { JsonObject = reply };
        }

        public async Task UploadAsync(string location, string filePath, HttpHeaderDictionary dictionary)
        {
            using var fileStream = File.OpenRead(filePath);
            using var fileStreamContent = new StreamContent(fileStream);
            using var formData = new MultipartFormDataContent();
            // The file is always sent under the form field "file" with the same fixed file name,
            // whatever the path is.
            formData.Add(fileStreamContent, "file",  "evsatix_logs.zip");

            var headers = new HttpHeaderDictionary();
            headers.Add("User-Agent", "EvsatixClient/" +  _clientVersion);
            foreach (var header in dictionary.Headers)
            {
                headers.Add(header.Key, header.Value);
            }

            // The whole multipart body, file included, is read into memory before sending.
            var octetsToSend = await formData.ReadAsByteArrayAsync().ConfigureAwait(false);
            // The Content-Type comes from the form itself because it carries the generated
            // multipart boundary.
            var contentType = new HttpMimeType(formData.Headers.GetValues("Content-Type").First());
            var httpUri = new HttpUri(location);

            // Uploads get 45 extra units of timeout; the response is not examined.
            SendRequest(HttpMethod.Post, httpUri, contentType, octetsToSend, headers, 45);
        }
        

        private HttpResponse SendRequest(HttpMethod method, HttpUri httpUri, HttpMimeType contentType,
            byte[] octetsToSend, HttpHeaderDictionary headers, int extraTimeout)
        {
            var timer = new Timing();
            var response = _connection.Request(method, httpUri, contentType, octetsToSend, headers, extraTimeout);
            timer.Stop();
            Log.Debug($"{_connection.Hostname} {httpUri} time:{timer.DiffString()}");
            return response;
        }

    }
}
