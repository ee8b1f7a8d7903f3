/*
 * Contract for sending and reading whole text messages, where a read may yield null, plus a
 * factory that creates such a channel from a string id.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunication : IDisposable
    {
        void SendMessage(string message);
        Task SendMessageAsync(string message);
        Task<string?> ReadMessageAsync();
    }

    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication CreateTextMessageCommunication(string id);
    }
}
