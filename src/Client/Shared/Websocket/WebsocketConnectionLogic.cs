/*
 * Ping timer: Update adds the elapsed time and, once at least five seconds have built up, resets
 * the count to zero and sends a ping frame on the raw connection.
 */
using Shared.Base.Types;

namespace Shared.Websocket;

using BaseConnection = Base.Stream.Interfaces.ICommunication;

using static WebsocketConnectionTransmit;

public class WebsocketConnectionLogic(BaseConnection websocketConnection, bool masking)
{
    public TimePassed TimeSincePing = 0d;
    public const float TimeBetweenPings = 5f;

    private void SendPing()
    {
        SendPingMessage(websocketConnection, masking);
    }

    public void Update(TimePassed passed)
    {
        TimeSincePing += passed;

        if (TimeSincePing >= TimeBetweenPings)
        {
            TimeSincePing = 0d;
            SendPing();
        }
    }
}
