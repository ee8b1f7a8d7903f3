namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Marker of something a user action handler can consume (remedies, messages, notices).
/// </summary>
public interface IConsumable
{
}
