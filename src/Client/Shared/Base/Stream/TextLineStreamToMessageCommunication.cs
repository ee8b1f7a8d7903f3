/*
 * Turns a byte channel into newline-separated UTF-8 text messages. Each read decodes incoming
 * chunks into a text buffer until a newline appears, then returns one line without its newline.
 * Sends encode the message as UTF-8 and pass it on unchanged, with no separator added.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ICommunication _communication;
        /// <summary>
        /// One decoder instance keeps state across chunks, so a multi-byte UTF-8 character split
        /// between two reads is still decoded correctly once its remaining bytes arrive.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Holds text that has been received but not yet returned, which may be several lines, a
        /// partial line, or both.
        /// </summary>
        private string _textBuffer;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
            _textBuffer = string.Empty;
        }

        public void SendMessage(string message)
        {
            var octets = Encoding.UTF8.GetBytes(message);
            _communication.Send(octets);
        }

        public async Task SendMessageAsync(string message)
        {
            var octets = Encoding.UTF8.GetBytes(message);
            await _communication.SendAsync(octets);
        }

        public async Task<string?> ReadMessageAsync()
        {
            // The channel is read only while no complete line is buffered. For example, with
            // "a\nb" buffered the method returns "a" without reading and keeps "b" for later.
            while (_textBuffer.IndexOf('\n') == -1)
            {
                var data = await _communication.ReadAsync();
                var chars = new char[_decoder.GetCharCount(data, 0, data.Length)];
                _decoder.GetChars(data, 0, data.Length, chars, 0);
                _textBuffer += new string(chars);
            }

            return CommandFromBuffer();
        }

        private string CommandFromBuffer()
        {
            var index = _textBuffer.IndexOf('\n');
            var command = _textBuffer.Substring(0, index);
            _textBuffer = _textBuffer.Substring(index + 1);
            return command;
        }

        public void Dispose() => _communication.Dispose();
    }
}
