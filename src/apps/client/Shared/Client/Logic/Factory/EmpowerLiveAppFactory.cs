/*
 * Keeps a StatusProvider and a web flag from its primary constructor and passes them, with the
 * given communication, into each new EmpowerLiveApp, so every app it creates shares one
 * StatusProvider.
 */
#nullable enable

using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    private readonly StatusProvider _statusProvider = statusProvider;
    private readonly bool _isWeb = isWeb;

    public EmpowerLiveApp Create(ITextMessageCommunication communication)
    {
        return new EmpowerLiveApp(communication, _statusProvider, _isWeb);
    }
}
