using System;
using System.Buffers;
using System.IO;
using System.Threading;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc.Factory
{
    public static class JsonRpcFactory
    {
        /// <summary>
        /// Builds a JsonRpc that reads and writes newline-delimited JSON messages on the same
        /// stream of the communication.
        /// </summary>
        public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string name, object service = null)
        {
            var textStream = communication.AsStream(name);
            Log.Debug(name.CreateCallerLog("Flushing the pipe"));
            textStream.Flush();
            var messageHandler = new NewLineDelimitedMessageHandlerWrapper(textStream, textStream,
                new SystemTextJsonFormatter());

            // The no-op strategy means cancellations are neither sent to the peer nor applied to
            // incoming requests.
            return new JsonRpc(messageHandler, service)
                { TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(name), CancellationStrategy = new CancellationStrategy() };
        }
    }

    /// <summary>
    /// Every member is empty on purpose: a cancelled outbound call is not reported to the peer, and
    /// the peer cannot cancel an incoming request.
    /// </summary>
    public class CancellationStrategy : ICancellationStrategy
    {
        public void IncomingRequestStarted(RequestId requestId, CancellationTokenSource cancellationTokenSource)
        {
        }

        public void CancelOutboundRequest(RequestId requestId)
        {
        }

        public void OutboundRequestEnded(RequestId requestId)
        {
        }

        public void IncomingRequestEnded(RequestId requestId)
        {
        }
    }

    /// <summary>
    /// Reads one JSON-RPC message per '\n'-terminated line. A CR directly before the LF is dropped,
    /// and empty lines are skipped.
    /// </summary>
    public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
    {
        public NewLineDelimitedMessageHandlerWrapper(Stream writer, Stream reader, IJsonRpcMessageTextFormatter formatter)
            : base(writer, reader, formatter)
        {
        }

        protected override async System.Threading.Tasks.ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
        {
            Microsoft.Assumes.NotNull(Reader);
            while (true)
            {
	            // We only skip blank lines that come *before* the first line of the message or exist *after* the last line.
	            // Blank or whitespace lines in the middle of the message would invalidate the JSON and are considered an error.
	            // One or more blank lines between two messages are tolerated, however.
	            var readResult = await Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
	            ReadOnlySequence<byte> buffer = readResult.Buffer;
	            // A clean end of stream with nothing buffered returns null, meaning no more
	            // messages.
	            if (buffer.Length == 0 && readResult.IsCompleted)
	            {
	                return null;
	            }

	            buffer = readResult.Buffer;
	            SequencePosition? endOfLine = buffer.PositionOf((byte)'\n');
	            if (endOfLine == null)
	            {
	                if (readResult.IsCompleted)
	                {
	                    // The stream ended partway through a line, so the partial message cannot
	                    // be parsed.
	                    throw new EndOfStreamException();
	                }

	                // Marks everything as examined but nothing as consumed. The next ReadAsync
	                // then waits for more data instead of returning the same bytes again.
	                Reader.AdvanceTo(readResult.Buffer.Start, readResult.Buffer.End);
	                continue;
	            }

	            // We musn't pass the \n char we found to the deserializer.
	            ReadOnlySequence<byte> bufferForLine = readResult.Buffer.Slice(0, endOfLine.Value);

	            // We call ToArray here to build a single-segment ReadOnlySequence and keep the serialization reads all in memory.
	            var singleSegmentSequence = new ReadOnlySequence<byte>(bufferForLine.ToArray());

	            SequencePosition? firstCarriageReturn = singleSegmentSequence.PositionOf((byte)'\r');
	            // Only a CR that is the last byte before the LF is stripped. CRs elsewhere in the
	            // line are left for the formatter.
	            if (firstCarriageReturn.HasValue && singleSegmentSequence.GetPosition(1, firstCarriageReturn.Value).Equals(singleSegmentSequence.End))
	            {
	                // In the degenerate case that we find \r immediately before the \n we found, strip the CR
	                singleSegmentSequence = singleSegmentSequence.Slice(0, singleSegmentSequence.Length - 1);
	            }

	            try
	            {
	                // An empty line, including a bare "\r\n", yields nothing and the loop reads
	                // the next line.
	                if (singleSegmentSequence.Length > 0)
	                {
	                    // A deserialization exception propagates, but the finally block has still
	                    // consumed the line.
	                    JsonRpcMessage deserialized = Formatter.Deserialize(singleSegmentSequence);
	                    return deserialized;
	                }
	            }
	            finally
	            {
	                // Advance the Reader whether or not we processed this line since we're done with it.
	                Reader.AdvanceTo(readResult.Buffer.GetPosition(1, endOfLine.Value));
	            }
            }
        }
    }
}
