namespace DorteNo.Device
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using HidSharp;

    /// <summary>
    /// The logging device's HID link. Each report carries report id 0, the stream, the stream's
    /// packet count, the payload length and the payload; counts run per stream and direction from
    /// open or Reset. Feature reports reset the link and enable or disable streams.
    /// </summary>
    internal class TripTrackerHidDeviceLinear
    {
        public enum TripTrackerUsbStreamEnum : byte
        {
            None = 0,
            Control = 1,
            Data = 4,
            Debug = 5,
            Reserved = 6,
            NotAStream = 255
        }

        public delegate void RTSPacketMismatchHandler(TripTrackerHidDeviceLinear sender, int previousPacketCount, int currentPacketCount);

        /// <summary>
        /// Raised by the reader when a report's packet count is not the one expected on its
        /// stream; previous is the expected count, current the one received.
        /// </summary>
        public event RTSPacketMismatchHandler RTSPacketMismatch;

        private const int REPORT_HEADER_LENGTH = 4;
        private const byte FEATURE_RESET = 1;
        private const byte FEATURE_STREAM_ENABLE = 2;

        private HidDevice _Device;
        private HidStream _Stream;
        private Thread _ReaderThread;
        private volatile bool _ReadFailed;
        private readonly Queue<KeyValuePair<TripTrackerUsbStreamEnum, byte[]>> _InputQueue = new Queue<KeyValuePair<TripTrackerUsbStreamEnum, byte[]>>();
        private readonly byte[] _OutputPacketCounts = new byte[256];
        private readonly byte[] _InputPacketCounts = new byte[256];

        public bool IsDeviceConnected
        {
            get { return _Stream != null && !_ReadFailed; }
        }

        public bool OpenDevice(string devicePath)
        {
            _Device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == devicePath);
            HidStream stream;
            if (_Device == null || !_Device.TryOpen(out stream))
            {
                return false;
            }
            stream.ReadTimeout = Timeout.Infinite;
            _ReadFailed = false;
            ClearPacketCounts();
            _Stream = stream;
            return true;
        }

        public void DisconnectDevice()
        {
            HidStream stream = _Stream;
            lock (_InputQueue)
            {
                _Stream = null;
                Monitor.PulseAll(_InputQueue);
            }
            if (stream != null)
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Both sides restart their packet counts, and the device keeps only Control enabled.
        /// </summary>
        public void Reset()
        {
            SetFeature(FEATURE_RESET, 0, 0);
            ClearPacketCounts();
        }

        public void SetStreamEnabled(TripTrackerUsbStreamEnum stream, bool enabled)
        {
            SetFeature(FEATURE_STREAM_ENABLE, (byte)stream, enabled ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Splits the bytes over as many output reports as they need.
        /// </summary>
        public void Write(TripTrackerUsbStreamEnum stream, byte[] buffer, int offset, int count)
        {
            int reportLength = _Device.GetMaxOutputReportLength();
            while (count > 0)
            {
                int length = Math.Min(count, reportLength - REPORT_HEADER_LENGTH);
                byte[] report = new byte[reportLength];
                report[1] = (byte)stream;
                report[2] = _OutputPacketCounts[(byte)stream]++;
                report[3] = (byte)length;
                Array.Copy(buffer, offset, report, REPORT_HEADER_LENGTH, length);
                _Stream.Write(report);
                offset += length;
                count -= length;
            }
        }

        public void StartReadingInputReports()
        {
            if (_ReaderThread == null || !_ReaderThread.IsAlive)
            {
                _ReaderThread = new Thread(ReadInputReports);
                _ReaderThread.IsBackground = true;
                _ReaderThread.Name = "TripTrackerInputReportReader";
                _ReaderThread.Start(_Stream);
            }
        }

        /// <summary>
        /// Blocks for the next input report and hands back its payload in its own array; throws
        /// IOException once the device is gone and nothing is left to read.
        /// </summary>
        public int Read(out TripTrackerUsbStreamEnum stream, out byte[] buffer, int offset, int count)
        {
            lock (_InputQueue)
            {
                while (_InputQueue.Count == 0)
                {
                    if (!IsDeviceConnected)
                    {
                        throw new IOException("Device disconnected.");
                    }
                    Monitor.Wait(_InputQueue);
                }
                KeyValuePair<TripTrackerUsbStreamEnum, byte[]> report = _InputQueue.Dequeue();
                stream = report.Key;
                buffer = report.Value;
                return buffer.Length;
            }
        }

        private void ReadInputReports(object state)
        {
            HidStream hidStream = (HidStream)state;
            try
            {
                byte[] report = new byte[_Device.GetMaxInputReportLength()];
                while (true)
                {
                    hidStream.Read(report, 0, report.Length);
                    byte expected = _InputPacketCounts[report[1]];
                    _InputPacketCounts[report[1]] = (byte)(report[2] + 1);
                    if (report[2] != expected && RTSPacketMismatch != null)
                    {
                        RTSPacketMismatch(this, expected, report[2]);
                    }
                    byte[] payload = new byte[report[3]];
                    Array.Copy(report, REPORT_HEADER_LENGTH, payload, 0, payload.Length);
                    lock (_InputQueue)
                    {
                        _InputQueue.Enqueue(new KeyValuePair<TripTrackerUsbStreamEnum, byte[]>((TripTrackerUsbStreamEnum)report[1], payload));
                        Monitor.PulseAll(_InputQueue);
                    }
                }
            }
            catch (Exception)
            {
                lock (_InputQueue)
                {
                    _ReadFailed = true;
                    Monitor.PulseAll(_InputQueue);
                }
            }
        }

        private void SetFeature(byte command, byte argument1, byte argument2)
        {
            byte[] report = new byte[_Device.GetMaxFeatureReportLength()];
            report[1] = command;
            report[2] = argument1;
            report[3] = argument2;
            _Stream.SetFeature(report);
        }

        private void ClearPacketCounts()
        {
            Array.Clear(_OutputPacketCounts, 0, _OutputPacketCounts.Length);
            Array.Clear(_InputPacketCounts, 0, _InputPacketCounts.Length);
        }
    }
}
