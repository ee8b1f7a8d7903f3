/*
 * Wraps a text message communication as a Stream backed by CommunicationTextLineStream; without a
 * debug name, "stream" is used.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

public static class CommunicationExtensions {
    public static System.IO.Stream AsStream(this ITextMessageCommunication communication) => new CommunicationTextLineStream(communication, "stream");

    public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName) => new CommunicationTextLineStream(communication, debugName);
}
