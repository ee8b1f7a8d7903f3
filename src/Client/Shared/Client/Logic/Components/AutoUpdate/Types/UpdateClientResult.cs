/*
 * Carries one update state to listeners: either a bare state such as Downloading or Error, or a
 * Complete result that holds the action which starts installing.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
namespace Shared.Client.Logic.Components.AutoUpdate.Types {
    public class UpdateClientResult {
        public UpdateClientState State { get; }
        public Func<Task<(bool success, ErrorMessage? errorMessage)>>? StartUpdateActionAsync { get; }
        public string? UpdateLink { get; }
        public bool IsUpgradableGnomeSoftware { get; }

        /// <summary>
        /// Always sets the state to Complete; the link may be null, as VersionUpdateLogic passes
        /// it.
        /// </summary>
        public UpdateClientResult(
            Func<Task<(bool success, ErrorMessage? errorMessage)>> startUpdatingAsync, string? updateLink,
            bool isUpgradableGnomeSoftware = false) {
            State = UpdateClientState.Complete;
            StartUpdateActionAsync = startUpdatingAsync;
            UpdateLink = updateLink;
            IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
        }

        /// <summary>
        /// Leaves the start action and link null and the flag false, so callers must check State
        /// before using them.
        /// </summary>
        public UpdateClientResult(UpdateClientState state) {
            State = state;
        }
    }
}
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
