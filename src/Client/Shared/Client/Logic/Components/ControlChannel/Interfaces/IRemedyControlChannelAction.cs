namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// A remedy requested by a gateway over the control channel.
    /// </summary>
    public interface IRemedyControlChannelAction : IControlChannelAction
    {
    }
}
