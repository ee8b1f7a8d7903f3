/*
 * Accepts requests whose body is JSON encoded as UTF-8.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/json; charset=utf-8";

        public JsonRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        /// <summary>
        /// A missing charset counts as UTF-8: "application/json" and "Application/JSON;
        /// charset=UTF-8" pass, "application/json; charset=latin1" fails. Only the first parameter
        /// after the type is checked.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType)
        {
            var types = contentType.Split(';');
            var charSet = "charset=utf-8";
            if (types.Length > 1)
            {
                charSet = types[1].Trim();
            }
            var mimeType = types[0].Trim();
            return !string.Equals(mimeType, "application/json", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(charSet, "charset=utf-8", StringComparison.OrdinalIgnoreCase);
        }
    }
}
