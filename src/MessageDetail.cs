namespace DorteNo
{
    /// <summary>
    /// One message waiting in DeviceConnectionManager's queue, bound for the server or the device.
    /// </summary>
    internal class MessageDetail
    {
        public enum MessageDirection
        {
            ToServer,
            ToDevice
        }

        public MessageDirection Direction { get; set; }
        public byte MessageType { get; set; }
        public byte[] Body { get; set; }

        public override string ToString()
        {
            return string.Format("{0} 0x{1:X2} ({2} bytes)", Direction, MessageType, Body == null ? 0 : Body.Length);
        }
    }
}
