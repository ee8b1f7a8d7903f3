/*
 * Accepts requests whose body is URL-encoded form data.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server.Interfaces;
using Method = Shared.Http.Header.MethodConverter;

namespace Shared.Communication.Rest.Server
{
    public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/x-www-form-urlencoded";

        public WwwFormRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            // Only the part before the first ';' is compared, exactly and case-sensitively, so
            // "Application/x-www-form-urlencoded" is rejected.
            return contentType.Split(';')[0].Trim() != ContentType;
        }
    }
}
