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
            while (_textBuffer.IndexOf('\n') == -1)
            {
                var data = await _communication.ReadAsync();
                _textBuffer += Encoding.UTF8.GetString(data, 0, data.Length);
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
