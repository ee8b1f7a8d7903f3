/*
 * Controller API contract that combines remedy handling and VPN and CA certificate fetching with
 * initialization from a controller URL and CA certificate. It also covers identity provider lookup
 * by name, async claims and entitlement token updates, VPN certificate update and migration to the
 * next CA certificate, plus an initialization flag and clean-up.
 */
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        bool IsInitialized { get; }
        void CleanUp();
        void Initialize(ControllerUrl controllerUrl, string caCertificate);
        ProviderNameObject FetchIdentityProviderByName(string name);
        Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);
        Task<AuthorizationData> UpdateEntitlementTokensAsync();
        bool UpdateVpnCertificate();
        bool MigrateNextCaCertificate();
    }
}
