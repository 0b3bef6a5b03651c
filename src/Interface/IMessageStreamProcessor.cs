/*
 * Contract that both stream framers implement. Callers set the three callbacks first, then either
 * attach a stream with SetStream and start later with the parameterless StartReceiving, or attach
 * and start in one call. SendMessage frames a body and writes it, and CloseStream releases the
 * stream.
 */
namespace DorteNo.Interface
{
    using System.IO;
    using DorteNo.Logging;

    public interface IMessageStreamProcessor
    {
        int HeaderSize { get; }
        int TailSize { get; }
        int BufferSize { get; }

        void SetProcessingFunctions(MessageStream.MessageReceivedEventHandler messageReceived, MessageStream.StreamClosedEventHandler streamClosed, MessageStream.ExceptionEventHandler exceptionOccured);
        void StartReceiving(Stream s, int bufferSize, ILog log);
        void StartReceiving(Stream s, int bufferSize, ILog log, bool ownsStream);
        void StartReceiving();
        void SetStream(Stream s, int bufferSize, ILog log);
        void SetStream(Stream s, int bufferSize, ILog log, bool ownsStream);

        void SendMessage(byte messageType, byte[] body);
        void CloseStream();
    }
}
