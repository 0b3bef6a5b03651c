/*
 * Parses a transfer-details request body: a stream-type byte, a direction byte, a data length read
 * as an int through ByteUtils, and any remaining bytes as a text message. It also maps the stream
 * type onto the HID device's stream enum.
 */
namespace DorteNo.MessageProcessing.SyncMessage
{
    using System;
    using DorteNo.Device;

    internal class SetTransferDetailsRequest
    {
        public enum StreamTypeEnum : byte { Data = 1, Reserved = 2, Debug = 3 }
        public StreamTypeEnum StreamType { get; set; }

        /// <summary>
        /// Stored as an int but read from a single byte.
        /// </summary>
        public enum DirectionEnum : int { FromServer = 0, ToServer = 1 }
        public DirectionEnum Direction { get; set; }

        public int DataLength { get; set; }
        public string Message { get; set; }

        public int FromBuffer(byte[] buffer, int offset, int messageLength)
        {
            int itr = offset;

            StreamType = (StreamTypeEnum)(ByteUtils.ReadByte(buffer, ref itr));
            Direction = (DirectionEnum)(ByteUtils.ReadByte(buffer, ref itr));
            DataLength = ByteUtils.ReadInt(buffer, ref itr);

            // Message is set only when bytes remain; otherwise it keeps its earlier value, which
            // is null on a new object.
            if ((itr - offset) < messageLength)
            {
                Message = ByteUtils.ReadString(buffer, ref itr, messageLength - (itr - offset));
            }

            // Returns the number of bytes consumed from the offset.
            return itr - offset;
        }

        internal TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum GetTripTrackerStream()
        {
            switch (StreamType)
            {
                case StreamTypeEnum.Data: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data;
                case StreamTypeEnum.Reserved: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Reserved;
                case StreamTypeEnum.Debug: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Debug;
            }

            // Byte values outside 1 to 3, which the cast accepts, end up here.
            throw new Exception("Unrecognized StreamType type.");
        }
    }
}
