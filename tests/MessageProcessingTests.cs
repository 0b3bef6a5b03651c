/*
 * Tests the framing of the two message stream processors, the MessageStreamBuffer, two message
 * body parsers and the ordering of AutoUpdate.VersionInfo. Send writes one message into a
 * MemoryStream and returns its bytes. Receive feeds bytes back and reports the first message, the
 * first error, or null when the stream ends with neither. The assembly attribute turns off
 * parallel runs for every test class in the assembly, since tests share static state such as
 * DeviceList.Local, the console and fixed ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorteNo;
using DorteNo.Interface;
using DorteNo.MessageProcessing;
using DorteNo.MessageProcessing.SyncMessage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorteNo.Tests
{
    public class MessageProcessingTests
    {
        // Feeds the bytes to a processor and returns what it handed on: "type:body" or "error:message".
        private static string Receive(IMessageStreamProcessor processor, byte[] bytes)
        {
            string result = null;
            var done = new ManualResetEventSlim();
            // The first callback formats the type as two hex digits and the body as ASCII, so type
            // 0xF5 with body "hello" gives "F5:hello"; the second only sets done, leaving result
            // null; the third keeps the error text.
            processor.SetProcessingFunctions(
                (type, start, length, buffer) => { result = string.Format("{0:X2}:{1}", type, Encoding.ASCII.GetString(buffer, start, length)); done.Set(); },
                () => done.Set(),
                ex => { result = "error:" + ex.Message; done.Set(); });
            processor.StartReceiving(new MemoryStream(bytes), 300, null);
            // Fails the test if none of the three callbacks comes within five seconds.
            Assert.True(done.Wait(5000));
            return result;
        }

        private static byte[] Send(IMessageStreamProcessor processor, byte type, string body)
        {
            var stream = new MemoryStream();
            processor.SetStream(stream, 300, null);
            processor.SendMessage(type, Encoding.ASCII.GetBytes(body));
            // Every byte the processor wrote for the one message.
            return stream.ToArray();
        }

        [Fact]
        public void ServerFramingRoundTripsAndRejectsBadFrames()
        {
            // A server frame opens with 0x02, the type and the body length in two bytes low byte
            // first (5, 0), and its last byte is 0x03.
            byte[] frame = Send(new ServerStreamProcessor(), 0xF5, "hello");
            Assert.Equal(new byte[] { 0x02, 0xF5, 5, 0 }, new ArraySegment<byte>(frame, 0, 4));
            Assert.Equal(0x03, frame[frame.Length - 1]);
            Assert.Equal("F5:hello", Receive(new ServerStreamProcessor(), frame));
            // A link that dropped partway through a frame leaves nothing behind for the next one.
            var processor = new ServerStreamProcessor();
            // Six bytes end inside the body, and neither a message nor an error is reported.
            Assert.Null(Receive(processor, frame.Take(6).ToArray()));
            Assert.Equal("F5:hello", Receive(processor, frame));

            frame[frame.Length - 1] = 0x00;
            Assert.Equal("error:ETX expected", Receive(new ServerStreamProcessor(), frame));
            // With both ends now wrong, the start marker is the one reported, so it is checked
            // first.
            frame[0] = 0x55;
            Assert.Equal("error:STX expected", Receive(new ServerStreamProcessor(), frame));
        }

        [Fact]
        public void DeviceFramingRoundTripsAndRejectsMissingSyncPair()
        {
            // Unlike a server frame, the length takes one byte and no end marker follows, so these
            // seven bytes are the whole message.
            byte[] frame = Send(new DeviceStreamProcessor(), 0x11, "abc");
            Assert.Equal(new byte[] { 0x02, 0x55, 0x11, 3, (byte)'a', (byte)'b', (byte)'c' }, frame);
            Assert.Equal("11:abc", Receive(new DeviceStreamProcessor(), frame));
            var processor = new DeviceStreamProcessor();
            // Five bytes stop after the first body byte; the same processor still decodes the next
            // whole frame.
            Assert.Null(Receive(processor, frame.Take(5).ToArray()));
            Assert.Equal("11:abc", Receive(processor, frame));

            // 0x56 stands where the second sync byte, 0x55, belongs.
            frame[1] = 0x56;
            Assert.Equal("error:Sync chars expected", Receive(new DeviceStreamProcessor(), frame));
        }

        [Fact]
        public void StreamBufferDropsJunkAndJoinsASplitFrame()
        {
            var buffer = new MessageStreamBuffer(16);
            // The leading 0x07 is junk, and the 0x02 after it is dropped because 0x07, not 0x55,
            // follows it. 0x02 0x55 then opens a frame of type 0x20 and length 3, of which only
            // 0xAA has come.
            buffer.Write(new byte[] { 0x07, 0x02, 0x07, 0x02, 0x55, 0x20, 0x03, 0xAA }, 0, 8);
            Assert.False(buffer.HasCompleteMessage());
            // 0xBB 0xCC complete the body; the extra 0x02 may open the next frame and stays
            // buffered, which DataCount 1 shows.
            buffer.Write(new byte[] { 0xBB, 0xCC, 0x02 }, 0, 3);

            byte type;
            byte[] body;
            Assert.True(buffer.GetMessage(out type, out body));
            Assert.Equal(0x20, type);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, body);
            Assert.False(buffer.GetMessage(out type, out body));
            Assert.Equal(1, buffer.DataCount);
        }

        [Fact]
        public void VersionDataIsReadFromItsBody()
        {
            // Bytes 0 to 15 are the serial number Guid, 16 the product ID, 18 and 19 the firmware
            // major and minor versions, and 21 to 22 the aiding data version low byte first (0x34,
            // 0x12 gives 0x1234); bytes 17 and 20 stay 0.
            byte[] body = new byte[23];
            for (int i = 0; i < 16; i++)
            {
                body[i] = (byte)i;
            }
            body[16] = 7;
            body[18] = 2;
            body[19] = 5;
            body[21] = 0x34;
            body[22] = 0x12;

            var message = new VersionDataMessage();
            // FromBuffer returns the number of bytes it read, all 23.
            Assert.Equal(23, message.FromBuffer(body, 0));
            Assert.Equal(new Guid(body.Take(16).ToArray()), message.SerialNumber);
            Assert.Equal(7, message.ProductId);
            Assert.Equal(2, message.FirmwareMajorVersion);
            Assert.Equal(5, message.FirmwareMinorVersion);
            Assert.Equal(0x1234, message.AidingDataVersion);
        }

        [Fact]
        public void TransferDetailsAreReadFromTheirBody()
        {
            // Reading starts at offset 1, so the 0xFF is never read; 0x10 0x27 0 0 is 10000
            // (0x2710) low byte first, and the last four bytes are the message text.
            byte[] body = { 0xFF, 1, 1, 0x10, 0x27, 0, 0, (byte)'L', (byte)'o', (byte)'g', (byte)'s' };

            var request = new SetTransferDetailsRequest();
            // Returns the 10 bytes read.
            Assert.Equal(10, request.FromBuffer(body, 1, 10));
            Assert.Equal(SetTransferDetailsRequest.DirectionEnum.ToServer, request.Direction);
            Assert.Equal(10000, request.DataLength);
            Assert.Equal("Logs", request.Message);
            Assert.Equal(Device.TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, request.GetTripTrackerStream());
        }

        [Fact]
        public void VersionsCompareByEachPartNotByText()
        {
            // As text "1.10.0" sorts before "1.2.3"; compared part by part, 10 > 2 puts it after.
            Assert.True(new AutoUpdate.VersionInfo("1.2.3") < new AutoUpdate.VersionInfo("1.10.0"));
            Assert.True(new AutoUpdate.VersionInfo("1.10.0") > new AutoUpdate.VersionInfo("1.2.3"));
            // A missing third part counts as 0.
            Assert.Equal(new AutoUpdate.VersionInfo("1.2"), new AutoUpdate.VersionInfo(1, 2, 0));
        }
    }
}
