/*
 * Adapts a line-based text message channel into a stream that can be read and written but not
 * sought. Each read that finds no leftover bytes pulls one message from the channel, puts the
 * newline separator back, encodes it as UTF-8 and copies as much as fits into the caller's buffer.
 * The rest is kept in _readBuffer and returned first on later reads. Each write decodes the given
 * bytes as UTF-8 and sends them as one message. Length, Position, Seek and SetLength never
 * succeed: they fail with NotSupportedException, or with the disposed check's error once Close has
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft;

using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    // Used to convert a textline communication into a stream. Usually used when creating an Ssl Stream.
    // There can only be one endpoint of communication.
    // We read data one at a time
    // When user call Read/ReadAsync, we locally store whatever unable to be fit in the buffer, then subsequent read would consume the stored data .. until the stored buffer is empty, then we will read from the device.
    public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ITextMessageCommunication _textCommunication;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _debugName;
        /// <summary>
        /// Holds the bytes of the current message that did not fit in an earlier read. It is empty
        /// when the next read must fetch a new message from the channel.
        /// </summary>
        private byte[] _readBuffer;

        public CommunicationTextLineStream(ITextMessageCommunication textCommunication, string debugName = "stream")
        {
            _textCommunication = textCommunication;
            _debugName = debugName;
            CanRead = true;
            CanWrite = true;
            CanSeek = false;
            _readBuffer = Array.Empty<byte>();
        }

        public override bool CanRead { get; }

        public override bool CanWrite { get; }

        public override bool CanSeek { get; }

        public override long Length
        {
            get
            {
                throw ThrowDisposedOr(new NotSupportedException());
            }
        }

        public override long Position
        {
            get
            {
                throw ThrowDisposedOr(new NotSupportedException());
            }
            set
            {
                throw ThrowDisposedOr(new NotSupportedException());
            }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Sets IsDisposed before disposing the channel, so the unsupported members fail on the
        /// disposed check from this point on.
        /// </summary>
        public override void Close()
        {
            IsDisposed = true;
            _textCommunication.Dispose();
            base.Close();
        }

        public override void Flush()
        {

        }

        /// <summary>
        /// Blocks on the async path, so both read methods share the same buffering behaviour.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var encoding = new UTF8Encoding();
            var messageInBytes = _readBuffer;

            // Leftover bytes are returned without touching the channel and are never joined with
            // the next message, so one read never returns bytes from two messages.
            if (_readBuffer.Length == 0)
            {
                var message = await _textCommunication.ReadMessageAsync();
                // The channel strips the separator, so it is added back here to keep line
                // boundaries in the byte stream. A null message becomes just "\n".
                message += "\n"; // add back the separator
                messageInBytes = encoding.GetBytes(message);
            }

            return TransformMessage(buffer, offset, count, messageInBytes, encoding);
        }

        private int TransformMessage(byte[] buffer, int offset, int count, byte[] messageInBytes, UTF8Encoding encoding)
        {
            Log.Trace($"{_debugName} received '{encoding.GetString(messageInBytes)}'");

            var desiredBufferSize = count;

            // Example: a 10-byte message read with count 4 copies 4 bytes, stores 6 and returns 4.
            // The next read returns 4 and stores 2, and the third returns 2 and empties the store.
            // Offset only moves the copy's destination.
            if (messageInBytes.Length <= desiredBufferSize)
            {
                _readBuffer = Array.Empty<byte>();
                Array.Copy(messageInBytes, 0, buffer, offset, messageInBytes.Length);
                return messageInBytes.Length;
            }
            else
            {
                Array.Copy(messageInBytes, 0, buffer, offset, count);

                var remainingCount = messageInBytes.Length - count;
                var unfitBuffer = new byte[remainingCount];

                Array.Copy(messageInBytes, count, unfitBuffer, 0, remainingCount);

                _readBuffer = unfitBuffer;

                return count;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var message = Encoding.UTF8.GetString(buffer, offset, count);
            Log.Trace($"{_debugName} writing '{message}'");

            // The bytes are sent exactly as given, and no separator is appended here.
            _textCommunication.SendMessage(message);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var message = Encoding.UTF8.GetString(buffer, offset, count);
            Log.Trace($"{_debugName} writing '{message}'");

            await _textCommunication.SendMessageAsync(message);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        public override void SetLength(long value)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        /// <summary>
        /// Never returns normally: it throws either the disposed error or the given exception. The
        /// Exception return type only lets callers write "throw ThrowDisposedOr(...)" so that the
        /// compiler accepts members that have no other exit.
        /// </summary>
        private Exception ThrowDisposedOr(Exception ex)
        {
            Verify.NotDisposed(this);
            throw ex;
        }
    }
}
