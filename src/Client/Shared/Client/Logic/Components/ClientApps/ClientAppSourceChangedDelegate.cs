namespace Shared.Client.Logic.Components.ClientApps
{
    public delegate void ClientAppSourceChangedDelegate(string id);
}
