/*
 * User-facing action with an identity, type, message and source, plus display flags such as
 * fullscreen, dismissable and success check.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IUserAction : IAction
{
    bool Prioritized { get; }

    string Type { get; }

    string Id { get; set; }

    bool Processing { get; set; }

    bool Initializing { get; set; }

    bool ShowSuccessfulCheck { get; set; }

    string Message { get; }

    string Source { get; set; }

    bool ShowFullscreen { get; set; }

    bool NotSupported { get; set; }

    bool Dismissable { get; set; }
}
