/*
 * Checks a controller URL against the configured profiles. An invalid URL yields an error, an
 * ungrouped profile already matching the URL yields that profile's name, and otherwise the reply
 * is true.
 */
using System.Linq;
using System.Threading.Tasks;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract> {
    public ValidateUrlContractLogic(UrlContract contract) : base(contract) { }

    protected override Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter) {
        try {
            // Gathers the distinct non-empty ConfiguringCollective values of all profiles for the
            // validator to compare against.
            var existingControllers =
                statusProvider.SetupLogic.ListProfiles().Select(x => x.ConfiguringCollective).Where(x => !string.IsNullOrEmpty(x))
                    .Distinct().ToList();
            // Throws UrlException for a rejected URL and outputs the configuration used to look up
            // the profile by identity provider name.
            var url = UrlFormatter.ValidateControllerUrl(contract.Url, existingControllers, out var urlConfiguration);

            var existingProfile = statusProvider.SetupLogic.FindProfile(url, urlConfiguration.IdentityProviderName);
            // Only a match whose Grouping is null is reported; a grouped match falls through to
            // true.
            if (existingProfile is { Grouping: null })
                return Task.FromResult(EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract {
                    Name = existingProfile.Name
                }));
        } catch (UrlException e) {
            Log.Warn("Requested URL is invalid");
            // Returns the exception's UserFriendlyError text rather than its Message.
            return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.UserFriendlyError));
        }

        // Reached when no ungrouped profile matches the URL, including when no profile is found.
        return Task.FromResult(EmpowerJsonRpcResult.CreateResult(true));
    }
}
