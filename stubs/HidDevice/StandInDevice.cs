// Stand-in for the USB HID logging device: a HidSharp DeviceList holding a device for each
// DEVICE_DIR while DEVICE_DIR/plugged exists. The device speaks the driver's reports: framed
// control messages on the Control stream, its log (DEVICE_DIR/log.bin) on the Data stream, and
// what it is sent on the Data stream appended to DEVICE_DIR/received.bin. It prints a line for
// each message in and out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace HidDeviceStandIn
{
	public class StandInDeviceList : DeviceList
	{
		readonly string [] deviceDirs;
		readonly StandInDevice [] devices;
		Thread watcher;

		StandInDeviceList (string [] deviceDirs)
		{
			this.deviceDirs = deviceDirs;
			devices = new StandInDevice [deviceDirs.Length];
		}

		/// <summary>
		/// Puts a new list for these folders, a device each, in place of HidSharp's DeviceList.Local.
		/// </summary>
		public static StandInDeviceList Install (params string [] deviceDirs)
		{
			var list = new StandInDeviceList (deviceDirs);
			typeof (DeviceList).GetProperty ("Local").SetValue (null, list);
			return list;
		}

		public override bool AreDriversBeingInstalled => false;

		/// <summary>
		/// The first call starts watching the folders, as HidSharp's own list starts its platform
		/// thread on first use; each look that finds a plug or unplug then raises Changed once on
		/// that thread.
		/// </summary>
		public override IEnumerable<Device> GetAllDevices ()
		{
			lock (devices) {
				if (watcher == null) {
					watcher = new Thread (Watch) { IsBackground = true, Name = "StandInDeviceWatcher" };
					watcher.Start ();
				}
				return devices.Where (d => d != null).ToArray ();
			}
		}

		void Watch ()
		{
			while (true) {
				bool changed = false;
				lock (devices) {
					for (int i = 0; i < deviceDirs.Length; i++) {
						bool plugged = File.Exists (Path.Combine (deviceDirs [i], "plugged"));
						if (plugged != (devices [i] != null)) {
							if (plugged) {
								devices [i] = new StandInDevice (deviceDirs [i]);
							} else {
								devices [i].Unplug ();
								devices [i] = null;
							}
							Console.WriteLine ("device: {0}", plugged ? "plugged in" : "unplugged");
							changed = true;
						}
					}
				}
				if (changed)
					RaiseChanged ();
				Thread.Sleep (500);
			}
		}
	}

	public class StandInDevice : HidDevice
	{
		internal const int ReportLength = 64;
		readonly List<StandInStream> streams = new List<StandInStream> ();

		internal StandInDevice (string deviceDir)
		{
			DeviceDir = deviceDir;
		}

		internal string DeviceDir { get; }
		internal bool Plugged { get; private set; } = true;
		public override string DevicePath => DeviceDir;
		public override int VendorID => 9357;
		public override int ProductID => 1;
		public override int ReleaseNumberBcd => 0x0100;
		public override int GetMaxInputReportLength () => ReportLength;
		public override int GetMaxOutputReportLength () => ReportLength;
		public override int GetMaxFeatureReportLength () => ReportLength;
		public override string GetFileSystemName () => DevicePath;

		protected override DeviceStream OpenDeviceDirectly (OpenConfiguration openConfig)
		{
			lock (streams) {
				if (!Plugged)
					throw new IOException ("Device unplugged.");
				var stream = new StandInStream (this);
				streams.Add (stream);
				return stream;
			}
		}

		internal void Unplug ()
		{
			lock (streams) {
				Plugged = false;
				foreach (var stream in streams)
					stream.Fail ();
			}
		}
	}

	public class StandInStream : HidStream
	{
		const byte Control = 1, Data = 4;
		const int ReportLengthPayload = StandInDevice.ReportLength - 4;
		readonly StandInDevice device;
		readonly BlockingCollection<byte []> input = new BlockingCollection<byte []> ();
		readonly CancellationTokenSource gone = new CancellationTokenSource ();
		readonly List<byte> controlBytes = new List<byte> ();
		readonly byte [] packetCounts = new byte [256];
		readonly bool [] enabled = new bool [256];

		internal StandInStream (StandInDevice device) : base (device)
		{
			this.device = device;
			enabled [Control] = true;
		}

		public override int ReadTimeout { get; set; }
		public override int WriteTimeout { get; set; }

		internal void Fail () => gone.Cancel ();

		protected override void Dispose (bool disposing)
		{
			gone.Cancel ();
			base.Dispose (disposing);
		}

		public override int Read (byte [] buffer, int offset, int count)
		{
			try {
				var report = input.Take (gone.Token);
				Array.Copy (report, 0, buffer, offset, Math.Min (count, report.Length));
				return Math.Min (count, report.Length);
			} catch (OperationCanceledException) {
				throw new IOException ("Device gone.");
			}
		}

		public override void Write (byte [] buffer, int offset, int count)
		{
			if (gone.IsCancellationRequested)
				throw new IOException ("Device gone.");
			byte stream = buffer [offset + 1];
			var payload = new byte [buffer [offset + 3]];
			Array.Copy (buffer, offset + 4, payload, 0, payload.Length);
			if (stream == Data) {
				using (var file = new FileStream (Path.Combine (device.DeviceDir, "received.bin"), FileMode.Append))
					file.Write (payload, 0, payload.Length);
			} else if (stream == Control) {
				controlBytes.AddRange (payload);
				ReadControlMessages ();
			}
		}

		public override void GetFeature (byte [] buffer, int offset, int count)
		{
			throw new NotSupportedException ();
		}

		/// <summary>
		/// Byte 1 = 1 resets the link (packet counts restart, only Control stays enabled); byte 1
		/// = 2 enables (byte 3 = 1) or disables stream byte 2.
		/// </summary>
		public override void SetFeature (byte [] buffer, int offset, int count)
		{
			if (buffer [offset + 1] == 1)
				Reset ();
			else if (buffer [offset + 1] == 2)
				enabled [buffer [offset + 2]] = buffer [offset + 3] == 1;
		}

		void Reset ()
		{
			Array.Clear (packetCounts, 0, packetCounts.Length);
			Array.Clear (enabled, 0, enabled.Length);
			enabled [Control] = true;
		}

		// Control messages: 02 55 type length body.
		void ReadControlMessages ()
		{
			while (true) {
				int start = controlBytes.IndexOf (0x02);
				controlBytes.RemoveRange (0, start < 0 ? controlBytes.Count : start);
				if (controlBytes.Count >= 2 && controlBytes [1] != 0x55) {
					controlBytes.RemoveAt (0);
					continue;
				}
				if (controlBytes.Count < 4 || controlBytes.Count < 4 + controlBytes [3])
					return;
				byte type = controlBytes [2];
				var body = controlBytes.Skip (4).Take (controlBytes [3]).ToArray ();
				controlBytes.RemoveRange (0, 4 + body.Length);
				Handle (type, body);
			}
		}

		void Handle (byte type, byte [] body)
		{
			Console.WriteLine ("device: in 0x{0:X2} [{1}]", type, BitConverter.ToString (body));
			var log = Path.Combine (device.DeviceDir, "log.bin");
			switch (type) {
			case 0x11:
				SendControl (0x11, VersionRecord ());
				break;
			case 0x20:
				SendControl (0x20, BitConverter.GetBytes ((int) (File.Exists (log) ? new FileInfo (log).Length : 0)));
				break;
			case 0x21:
				SendControl (0x21, 0);
				if (enabled [Data] && File.Exists (log))
					Send (Data, File.ReadAllBytes (log));
				break;
			case 0x12:
				SendControl (0x13, 0);
				Reset ();
				break;
			default:
				SendControl (type, 0);
				break;
			}
		}

		// Serial (16 bytes), product id, hardware revision, firmware major and minor, parameter
		// version, then the aiding data version, little-endian.
		static byte [] VersionRecord ()
		{
			var record = new byte [23];
			for (int i = 0; i < 16; i++)
				record [i] = (byte) (0xA0 + i);
			record [16] = 1;
			record [17] = 2;
			record [18] = 3;
			record [19] = 4;
			record [20] = 5;
			record [21] = 0x01;
			record [22] = 0x02;
			return record;
		}

		void SendControl (byte type, params byte [] body)
		{
			Console.WriteLine ("device: out 0x{0:X2} [{1}]", type, BitConverter.ToString (body));
			Send (Control, new byte [] { 0x02, 0x55, type, (byte) body.Length }.Concat (body).ToArray ());
		}

		void Send (byte stream, byte [] bytes)
		{
			for (int offset = 0; offset < bytes.Length; offset += ReportLengthPayload) {
				var report = new byte [StandInDevice.ReportLength];
				int length = Math.Min (ReportLengthPayload, bytes.Length - offset);
				report [1] = stream;
				report [2] = packetCounts [stream]++;
				report [3] = (byte) length;
				Array.Copy (bytes, offset, report, 4, length);
				input.Add (report);
			}
		}
	}
}
