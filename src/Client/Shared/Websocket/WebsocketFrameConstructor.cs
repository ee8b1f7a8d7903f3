namespace Shared.Websocket;

public static class WebsocketFrameConstructor
{
    public static WebsocketFrame ConstructFrame(WebsocketOpcode opcode, byte[] octets, bool isFinalSegment, bool masked)
    {
        WebsocketFrame frame = new()
        {
            Opcode = opcode,
            IsFin = isFinalSegment,
            Payload = new WebsocketPayload(octets),
            IsMasked = masked,
            MaskingKey = WebsocketHelper.CreateMaskingKey()
        };

        return frame;
    }
}
