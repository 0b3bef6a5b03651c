/*
 * Decodes a device version record. It reads 16 serial bytes and turns them into a Guid, then five
 * one-byte fields, then a ushort aiding-data version through ByteUtils, and returns the number of
 * bytes consumed.
 */
namespace DorteNo.MessageProcessing
{
    using System;

    public class VersionDataMessage
    {
        public Guid SerialNumber { get; set; }
        public byte[] SerialNumberData { get; set; }
        public byte ProductId { get; set; }
        public byte HardwareRevision { get; set; }
        public byte FirmwareMajorVersion { get; set; }
        public byte FirmwareMinorVersion { get; set; }
        public byte ParamVersion { get; set; }
        public ushort AidingDataVersion { get; set; }

        public int FromBuffer(byte[] buffer, int offset)
        {
            int itr = offset;

            SerialNumberData = ByteUtils.ReadData(buffer, ref itr, 16);
            // The Guid constructor needs exactly 16 bytes, which is what ReadData is asked for.
            SerialNumber = new Guid(SerialNumberData);
            ProductId = ByteUtils.ReadByte(buffer, ref itr);
            HardwareRevision = ByteUtils.ReadByte(buffer, ref itr);
            FirmwareMajorVersion = ByteUtils.ReadByte(buffer, ref itr);
            FirmwareMinorVersion = ByteUtils.ReadByte(buffer, ref itr);
            ParamVersion = ByteUtils.ReadByte(buffer, ref itr);
            AidingDataVersion = ByteUtils.ReadUShort(buffer, ref itr);

            return itr - offset;
        }

        public bool IsLengthValid(int length)
        {
            // 23 is 16 serial bytes, plus five one-byte fields, plus two bytes for the ushort.
            return length == 23;
        }

        public override string ToString()
        {
            // ProductId and HardwareRevision print together as one dotted pair, and the aiding
            // version prints as four hex digits.
            return String.Format("Serial:\t{0}\r\nProduct Id:\t{1}.{2}\r\nFirmware:\t{3}.{4}\r\nParamVersion:\t{5}\r\nAidingData:\t0x{6:X4}",
                SerialNumber, ProductId, HardwareRevision, FirmwareMajorVersion, FirmwareMinorVersion, ParamVersion, AidingDataVersion);
        }
    }
}
