/*
 * Drives TripTrackerHidDeviceLinear against a HidSharp device made in memory. PlugIn swaps
 * HidSharp's static DeviceList.Local for a list holding one test device, and opening that device
 * creates a TestStream that records every written report and hands out queued input reports. One
 * test checks how a long write is split into 64-byte reports. The other checks the packet counts
 * the reader tracks, the mismatch event and the failure after disconnecting. SyncTests is in the
 * same collection because it also uses that static, so xUnit runs these tests one after another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DorteNo.Device;
using HidSharp;
using Xunit;

namespace DorteNo.Tests
{
    [Collection("HidSharp's DeviceList.Local")]
    public class DeviceDriverTests
    {
        private class TestStream : HidStream
        {
            /// <summary>
            /// Reports for the driver to read; Read blocks on Take until a test adds one.
            /// </summary>
            public readonly BlockingCollection<byte[]> Input = new BlockingCollection<byte[]>();
            public readonly List<byte[]> Output = new List<byte[]>();

            public TestStream(HidDevice device) : base(device) { }
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            public override void GetFeature(byte[] buffer, int offset, int count) { }
            public override void SetFeature(byte[] buffer, int offset, int count) { }
            /// <summary>
            /// Copies each report, so a buffer the driver reuses cannot change what was recorded.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) { Output.Add((byte[])buffer.Clone()); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] report = Input.Take();
                // The whole queued report is copied and its length returned, which is 64 for
                // reports built by Report.
                Array.Copy(report, 0, buffer, offset, report.Length);
                return report.Length;
            }
        }

        private class TestDevice : HidDevice
        {
            public TestStream Stream;
            public override string DevicePath => "test-device";
            public override int ProductID => 1;
            public override int VendorID => 9357;
            public override int ReleaseNumberBcd => 0;
            public override int GetMaxInputReportLength() => 64;
            public override int GetMaxOutputReportLength() => 64;
            public override int GetMaxFeatureReportLength() => 64;
            public override string GetFileSystemName() => DevicePath;
            /// <summary>
            /// Kept so the test can feed and inspect the stream the driver opened.
            /// </summary>
            protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => Stream = new TestStream(this);
        }

        private class TestDeviceList : DeviceList
        {
            public readonly TestDevice Device = new TestDevice();
            public override bool AreDriversBeingInstalled => false;
            /// <summary>
            /// Only this one device is listed, so OpenDevice finds nothing under any other path.
            /// </summary>
            public override IEnumerable<HidSharp.Device> GetAllDevices() => new[] { Device };
        }

        private static TestDevice PlugIn()
        {
            var list = new TestDeviceList();
            // Replaces HidSharp's static DeviceList.Local through reflection, so the driver
            // enumerates the test list.
            typeof(DeviceList).GetProperty("Local").SetValue(null, list);
            return list.Device;
        }

        /// <summary>
        /// Byte 0 stays 0, byte 1 is the stream, byte 2 the packet count, byte 3 the payload
        /// length, and the payload starts at byte 4; for example, a Control report with payload
        /// 0x02, 0x55 has byte 3 set to 2.
        /// </summary>
        private static byte[] Report(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream, byte packetCount, params byte[] payload)
        {
            byte[] report = new byte[64];
            report[1] = (byte)stream;
            report[2] = packetCount;
            report[3] = (byte)payload.Length;
            payload.CopyTo(report, 4);
            return report;
        }

        [Fact]
        public void LongWriteIsSplitOverCountedReports()
        {
            TestDevice device = PlugIn();
            var driver = new TripTrackerHidDeviceLinear();
            // "another-device" is not listed, so opening it fails; "test-device" matches
            // DevicePath.
            Assert.False(driver.OpenDevice("another-device"));
            Assert.True(driver.OpenDevice("test-device"));

            byte[] data = new byte[130];
            // Seeded, so the data is the same on every run.
            new Random(1).NextBytes(data);
            driver.Write(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, data, 0, data.Length);

            // Each report has 4 header bytes, leaving at most 60 of its 64 bytes for payload, so
            // 130 bytes need three reports, for example 60 + 60 + 10.
            Assert.Equal(3, device.Stream.Output.Count);
            var received = new List<byte>();
            for (int i = 0; i < 3; i++)
            {
                byte[] report = device.Stream.Output[i];
                Assert.Equal(64, report.Length);
                // Byte 0 is 0, byte 1 is 4 (the Data stream as the driver writes it), and byte 2
                // counts the reports from 0.
                Assert.Equal(new byte[] { 0, 4, (byte)i }, new ArraySegment<byte>(report, 0, 3));
                // Takes as many payload bytes as byte 3 gives, so joined in order they must equal
                // the data written.
                received.AddRange(new ArraySegment<byte>(report, 4, report[3]));
            }
            Assert.Equal(data, received);
        }

        [Fact]
        public void ReaderRaisesMismatchOnSkippedCountAndFailsWhenDeviceIsGone()
        {
            TestDevice device = PlugIn();
            var driver = new TripTrackerHidDeviceLinear();
            var mismatches = new List<string>();
            // Records the event's two counts as "previous>current".
            driver.RTSPacketMismatch += (sender, previous, current) => mismatches.Add(previous + ">" + current);
            Assert.True(driver.OpenDevice("test-device"));
            // From here the driver reads the reports added to Input, and each driver.Read below
            // returns the next one.
            driver.StartReadingInputReports();

            device.Stream.Input.Add(Report(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Control, 0, 0x02, 0x55));
            device.Stream.Input.Add(Report(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, 0, 9));
            device.Stream.Input.Add(Report(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Control, 2, 0x11));
            device.Stream.Input.Add(Report(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Control, 3, 0x00));

            TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream;
            byte[] payload;
            // Returns the payload length, 2 here.
            Assert.Equal(2, driver.Read(out stream, out payload, 0, 0));
            Assert.Equal(new byte[] { 0x02, 0x55 }, payload);
            driver.Read(out stream, out payload, 0, 0);
            Assert.Equal(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, stream);
            driver.Read(out stream, out payload, 0, 0);
            driver.Read(out stream, out payload, 0, 0);
            // Only the Control skip from count 0 to 2 raises the event, with 1 and 2. The Data
            // report with count 0 between them does not, so counts are kept per stream, and 3
            // after 2 raises none.
            Assert.Equal(new[] { "1>2" }, mismatches);

            driver.DisconnectDevice();
            Assert.False(driver.IsDeviceConnected);
            // After disconnecting, a read fails with IOException instead of waiting for input.
            Assert.Throws<IOException>(() => driver.Read(out stream, out payload, 0, 0));
        }
    }
}
