namespace DorteNo.Interface
{
    using System;

    /// <summary>
    /// Callbacks through which a message stream processor hands on what it reads; the body of a
    /// received message lies at bodyStartIndex in buffer, which is only valid during the call.
    /// </summary>
    public class MessageStream
    {
        public delegate void MessageReceivedEventHandler(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer);
        public delegate void StreamClosedEventHandler();
        public delegate void ExceptionEventHandler(Exception ex);
    }
}
