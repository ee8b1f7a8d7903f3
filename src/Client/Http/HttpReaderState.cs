namespace Shared.Http;

public enum HttpReaderState
{
    /// <summary>
    ///     Accept no more data until reader emits header or the specified maximum header size has been reached.
    /// </summary>
    WaitingForHeader,

    /// <summary>
    ///     This state should be used when the transaction is established. The reader will emit an "onDataCallback" from
    ///     anywhere from straight after the header stream, 2-32 data streams, or wait indefinitely for the CONTENT length
    ///     that is defined in the header.
    /// </summary>
    WaitingForPayload,

    /// <summary>
    ///     This state is used when the header has been transmitted and the payload is transmitted chunkwise, with a payload
    ///     and a size for the payload chunk
    /// </summary>
    WaitingForChunkedSize
}
