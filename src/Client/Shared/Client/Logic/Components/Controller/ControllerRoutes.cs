using System;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// One controller REST operation: HTTP method and path template.
    /// Path parameters are written as <c>{name}</c> (ASP.NET route syntax) and filled in order by <see cref="Location"/>.
    /// </summary>
    public sealed class ControllerRoute
    {
        public ControllerRoute(string method, string path)
        {
            Method = method;
            Path = path;
        }

        /// <summary>Upper-case HTTP method: GET, POST, PUT or DELETE.</summary>
        public string Method { get; }

        /// <summary>Path template, e.g. <c>/providers/{name}</c>.</summary>
        public string Path { get; }

        /// <summary>The path with the placeholders replaced, in order, by the URL-escaped values.</summary>
        public string FillPath(params string[] values)
        {
            var path = Path;
            foreach (var value in values)
            {
                var start = path.IndexOf('{');
                var end = path.IndexOf('}', start + 1);
                if (start < 0 || end < 0)
                {
                    throw new ArgumentException("Too many values for route " + Path);
                }
                path = path.Substring(0, start) + Uri.EscapeDataString(value) + path.Substring(end + 1);
            }
            if (path.IndexOf('{') >= 0)
            {
                throw new ArgumentException("Too few values for route " + Path);
            }
            return path;
        }

        /// <summary>The RestFetcher location form <c>method:path</c>, e.g. <c>get:/providers/corp</c>.</summary>
        public string Location(params string[] values)
        {
            return Method.ToLowerInvariant() + ":" + FillPath(values);
        }

        public override string ToString()
        {
            return Method + " " + Path;
        }
    }

    /// <summary>
    /// The single table of controller REST operations, shared by the client (ControllerFetcher) and the controller stand-in.
    /// No dependencies beyond System, so the stand-in can compile this file as is.
    /// Requests and responses are JSON (camelCase). The API version travels in the Accept header (<see cref="AcceptHeader"/>);
    /// an unsupported version is answered with 406 and a body <c>{"maxVersion": n}</c>.
    /// Status codes the client tells apart: 303 (SAML needs browser), 401 (authentication failed), 402 (license),
    /// 404 (no next CA), 406 (API version), 412 (on-boarding OTP required), 500 (server error / RADIUS re-initialize).
    /// Authorization header for authenticated operations: <c>Bearer &lt;claims token&gt;</c>.
    /// </summary>
    public static class ControllerRoutes
    {
        /// <summary>Accept media type prefix; the full value is <c>application/vnd.evsatix.controller-v{version}+json</c>.</summary>
        public const string AcceptPrefix = "application/vnd.evsatix.controller-v";
        public const string AcceptSuffix = "+json";
        public const string AuthorizationScheme = "Bearer ";
        /// <summary>JSON field of the 406 response body carrying the highest API version the controller supports.</summary>
        public const string MaxVersionField = "maxVersion";

        /// <summary>1. CA certificate of the controller (no auth). Response: <c>{"certificate": "PEM"}</c>.</summary>
        public static readonly ControllerRoute GetCaCertificate = new ControllerRoute("GET", "/ca-certificate");
        /// <summary>2. Next CA certificate (claims). Response: <c>{"certificate": "PEM"}</c>, or 404 when there is none.</summary>
        public static readonly ControllerRoute GetNextCaCertificate = new ControllerRoute("GET", "/next-ca-certificate");
        /// <summary>3. Identity provider by name (no auth). Response: ProviderNameObject.</summary>
        public static readonly ControllerRoute GetProviderByName = new ControllerRoute("GET", "/providers/{name}");
        /// <summary>4. Identity provider by id (no auth). Response: ProviderNameObject.</summary>
        public static readonly ControllerRoute GetProviderById = new ControllerRoute("GET", "/providers/by-id/{id}");
        /// <summary>5. Authentication (optional previous claims). Response: AuthenticationData; 303, 401, 412.</summary>
        public static readonly ControllerRoute Authenticate = new ControllerRoute("POST", "/authentication");
        /// <summary>6. Claims token renewal (claims). Response: <c>{"claimsToken": "JWT"}</c>.</summary>
        public static readonly ControllerRoute RefreshClaimsToken = new ControllerRoute("POST", "/authentication/refresh");
        /// <summary>7. Authorization (claims). Response: AuthorizationData; 402.</summary>
        public static readonly ControllerRoute Authorize = new ControllerRoute("POST", "/authorization");
        /// <summary>8. On-boarding OTP seed (no auth). Response: OtpInitializationResponseContract.</summary>
        public static readonly ControllerRoute InitializeOnBoardingOtp = new ControllerRoute("POST", "/onboarding/otp/initialize");
        /// <summary>9. OTP seed for a remedy (claims). Response: OtpInitializationResponseContract.</summary>
        public static readonly ControllerRoute InitializeOtp = new ControllerRoute("POST", "/otp/initialize");
        /// <summary>10. On-boarding OTP submit (optional claims). Response: AuthenticationData; 401 with AuthenticationErrorContract.</summary>
        public static readonly ControllerRoute OnBoardWithOtp = new ControllerRoute("POST", "/onboarding/otp");
        /// <summary>11. OTP remedy submit (claims). Response: <c>{"claimsToken": "JWT"}</c>; 401 with RestErrorContract.</summary>
        public static readonly ControllerRoute Otp = new ControllerRoute("POST", "/otp");
        /// <summary>12. Enter-password remedy (claims). Response: <c>{"claimsToken": "JWT"}</c>.</summary>
        public static readonly ControllerRoute EnterPassword = new ControllerRoute("POST", "/password");
        /// <summary>13. Sign a VPN client certificate (claims). Response: <c>{"certificate": "PEM"}</c>.</summary>
        public static readonly ControllerRoute SignVpnCertificate = new ControllerRoute("POST", "/certificate/sign");
        /// <summary>14. Device scripts (claims). Response: list of DeviceScriptFileContract.</summary>
        public static readonly ControllerRoute DownloadScripts = new ControllerRoute("POST", "/device-scripts");
        /// <summary>15. Log upload (claims), multipart/form-data field <c>file</c>; query <c>hostname</c>.</summary>
        public static readonly ControllerRoute UploadLogs = new ControllerRoute("POST", "/logs/{id}");
        /// <summary>16. Logout (claims). No response body.</summary>
        public static readonly ControllerRoute Logout = new ControllerRoute("POST", "/logout");

        public static readonly ControllerRoute[] All =
        {
            GetCaCertificate, GetNextCaCertificate, GetProviderByName, GetProviderById, Authenticate, RefreshClaimsToken,
            Authorize, InitializeOnBoardingOtp, InitializeOtp, OnBoardWithOtp, Otp, EnterPassword, SignVpnCertificate,
            DownloadScripts, UploadLogs, Logout
        };

        /// <summary>Accept header value for an API version.</summary>
        public static string AcceptHeader(int apiVersion)
        {
            return AcceptPrefix + apiVersion + AcceptSuffix;
        }

        /// <summary>API version from an Accept header value; false if it is not a controller media type.</summary>
        public static bool TryParseApiVersion(string accept, out int apiVersion)
        {
            apiVersion = 0;
            if (accept == null || !accept.StartsWith(AcceptPrefix, StringComparison.Ordinal) || !accept.EndsWith(AcceptSuffix, StringComparison.Ordinal))
            {
                return false;
            }
            var number = accept.Substring(AcceptPrefix.Length, accept.Length - AcceptPrefix.Length - AcceptSuffix.Length);
            return int.TryParse(number, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out apiVersion);
        }
    }
}
