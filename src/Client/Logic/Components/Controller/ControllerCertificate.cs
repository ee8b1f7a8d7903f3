/*
 * Builds a certificate storage name from the distinguished name, "@", then the controller URL's
 * host, e.g. "CN=a@host".
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            return distinguishedName + "@" + controllerUrl.Url.Host;
        }
    }
}
