using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorteNo.Interface;
using DorteNo.MessageProcessing;
using HidDeviceStandIn;
using Xunit;

namespace DorteNo.Tests
{
    [Collection("HidSharp's DeviceList.Local")]
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Records each notification as text in order; for example, a progress update of 0 of 100
        /// bytes with message "Aiding" becomes "progress:0/100:Aiding".
        /// </summary>
        private class TestEnvironment : IEnvironmentManager
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            /// <summary>
            /// volatile because the manager may read it on another thread after the test changes
            /// it.
            /// </summary>
            public volatile bool NetworkAvailable = true;
            public bool IsNetworkAvailable => NetworkAvailable;
            public void ConnectionStatus(object sender, bool usbConnected, bool serverConnected) { }
            public void PostMessage(string title, string message) => Events.Add("message:" + title);
            public void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage) => Events.Add(string.Format("progress:{0}/{1}:{2}", bytesSent, totalBytes, displayMessage));
            public void NotifyIdle(object sender) => Events.Add("idle");
            public void NotifyVersionUpdate(object sender) => Events.Add("version:" + ((DeviceConnectionManager)sender).VersionInfo.FirmwareMajorVersion);
        }

        private readonly string deviceDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Settings.TerminalServerPort);
        private readonly TestEnvironment environment = new TestEnvironment();
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
        /// <summary>
        /// Set when the server side's input closes or fails.
        /// </summary>
        private readonly ManualResetEventSlim serverClosed = new ManualResetEventSlim();
        private DeviceConnectionManager manager;
        private ServerStreamProcessor server;

        public SyncTests()
        {
            Directory.CreateDirectory(deviceDir);
        }

        public void Dispose()
        {
            // As the window does on an unplug, so that this manager connects to no later test.
            manager?.UsbDisconnect();
            server?.CloseStream();
            listener.Stop();
            File.Delete(Path.Combine(deviceDir, "plugged"));
        }

        private static string Next(BlockingCollection<string> items)
        {
            string item;
            // Waits up to ten seconds for the next item and fails the test if none comes.
            Assert.True(items.TryTake(out item, 10000), "nothing came");
            return item;
        }

        /// <summary>
        /// Plugs in the stand-in device and has a manager connect it to the listener on the
        /// settings' port.
        /// </summary>
        private void StartManager()
        {
            // The device is plugged in before the list is installed and before the manager is
            // made.
            File.WriteAllText(Path.Combine(deviceDir, "plugged"), "");
            StandInDeviceList list = StandInDeviceList.Install(deviceDir);
            // Started before the manager connects, so its connection finds a listener.
            listener.Start();
            SpinWait.SpinUntil(() => list.GetHidDevices().Any(), 5000);
            manager = new DeviceConnectionManager(list.GetHidDevices().First().DevicePath, environment, null);
            manager.UsbConnect();
        }

        /// <summary>
        /// Accepts the manager's connection as the server; each message it sends is added to
        /// replies as "type:body".
        /// </summary>
        private void AcceptServer()
        {
            server = new ServerStreamProcessor();
            // Bodies are written as dash-separated hex, so bytes 0xA0 0xA1 give "A0-A1"; a close
            // and an error both set serverClosed.
            server.SetProcessingFunctions((type, start, length, buffer) => replies.Add(string.Format("{0:X2}:{1}", type, BitConverter.ToString(buffer, start, length))), serverClosed.Set, ex => serverClosed.Set());
            // Poll counts in microseconds, so this waits up to ten seconds for the manager's
            // connection.
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
            server.StartReceiving(listener.AcceptTcpClient().GetStream(), 1024, null);
        }

        [Fact]
        public void MessagesAreRelayedBetweenDeviceAndServer()
        {
            StartManager();
            AcceptServer();
            // The server asks at once, as the sync server does; the reply must not be dropped.
            server.SendMessage(0xF5, null);
            // The reply body is 0x00 followed by the ASCII text "WIN" and the current version.
            Assert.Equal("F5:00-" + BitConverter.ToString(Encoding.ASCII.GetBytes("WIN" + AutoUpdate.CurrentVersion)), Next(replies));
            server.SendMessage(0x11, null);
            // The device answers 0x11; its reply starts with bytes A0 A1 A2, and the manager then
            // reports firmware major version 3.
            Assert.StartsWith("11:A0-A1-A2", Next(replies));
            Assert.Equal("version:3", Next(environment.Events));

            // Laid out as in TransferDetailsAreReadFromTheirBody: two leading bytes, then the
            // length 100 in four bytes low byte first, then the message "Aiding".
            byte[] details = new byte[] { 1, 0, 100, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("Aiding")).ToArray();
            server.SendMessage(0xF3, details);
            Assert.Equal("F3:00", Next(replies));
            Assert.Equal("progress:0/100:Aiding", Next(environment.Events));
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            server.SendMessage(0xFD, data);
            Assert.Equal("progress:100/100:", Next(environment.Events));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(deviceDir, "received.bin")));

            // F7 is answered with 02 and F4 with 00, after which the manager reports idle.
            server.SendMessage(0xF7, null);
            Assert.Equal("F7:02", Next(replies));
            server.SendMessage(0xF4, null);
            Assert.Equal("F4:00", Next(replies));
            Assert.Equal("idle", Next(environment.Events));
        }

        [Fact]
        public void FirmwareUpdateWaitsForTheDeviceResetThenReconnects()
        {
            StartManager();
            AcceptServer();
            // Asks for a firmware update, which is answered with type 0x13.
            server.SendMessage(0x12, null);
            Assert.Equal("13:00", Next(replies));
            // Timed from the reply, to show that the reconnect waited for the device reset.
            var wait = Stopwatch.StartNew();
            // Posted updates may run out of order, each reading the count when it runs.
            while (!Next(environment.Events).EndsWith("/10:" + Settings.DeviceName + " updated. Waiting for reset...")) { }

            // Waits up to 20 seconds for the manager's second connection, which must come no
            // sooner than 9 seconds after the reply.
            Assert.True(listener.Server.Poll(20000000, SelectMode.SelectRead), "no second connection");
            Assert.True(wait.ElapsedMilliseconds >= 9000, "reconnected before the reset wait ended");
        }

        [Fact]
        public void NetworkLossClosesTheServerLinkUntilTheNetworkReturns()
        {
            StartManager();
            AcceptServer();
            // One exchange first, to show that the link is up.
            server.SendMessage(0xF4, null);
            Assert.Equal("F4:00", Next(replies));

            // Set before the notice, so the manager finds the network down when it checks.
            environment.NetworkAvailable = false;
            manager.NetworkAvailabilityChanged(false);
            // Sooner than the pump's own five-second recheck: the manager was woken.
            Assert.True(serverClosed.Wait(4000), "the server link stayed open");
            // No new connection may come within two seconds while the network stays down.
            Assert.False(listener.Server.Poll(2000000, SelectMode.SelectRead), "connected without a network");

            environment.NetworkAvailable = true;
            manager.NetworkAvailabilityChanged(true);
            // A new connection must come within ten seconds once the network is back.
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead), "no connection when the network returned");
        }

        [Fact]
        public void PluggingAndUnpluggingTheDeviceShowsInTheWindow()
        {
            string home = Path.Combine(deviceDir, "home");
            string second = Path.Combine(deviceDir, "second");
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(second);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Starts HidDeviceStandIn.exe under mono with the device folder, a second device
            // folder and the program it runs.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", Path.Combine(folder, "HidDeviceStandIn.exe"), deviceDir, second, Path.Combine(folder, "DorteNo.exe")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The program runs with an empty home folder made for this test.
            start.EnvironmentVariables["HOME"] = home;
            var lines = new BlockingCollection<string>();
            using (Process program = Process.Start(start))
            {
                // Standard output lines are queued for expect, which skips lines until one starts
                // with the given text, waiting at most ten seconds for each line.
                program.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
                program.BeginOutputReadLine();
                Action<string> expect = line => { while (!Next(lines).StartsWith(line)) { } };
                try
                {
                    // With no device plugged in, the window comes up miniaturized; plugging in
                    // brings it back and starts the connection.
                    expect("window miniaturized:");
                    File.WriteAllText(Path.Combine(deviceDir, "plugged"), "");
                    expect("window deminiaturized:");
                    expect("lblAction: Device connected, connecting to server.");

                    // Unplugging shows the prompt and a disconnect notification and miniaturizes
                    // the window again.
                    File.Delete(Path.Combine(deviceDir, "plugged"));
                    expect("lblAction: Please connect a device.");
                    expect("notification: Connection: " + Settings.DeviceName + " Disconnected.");
                    expect("window miniaturized:");

                    // Two devices at once: the first is synced, the second only once the first
                    // is unplugged.
                    File.WriteAllText(Path.Combine(deviceDir, "plugged"), "");
                    File.WriteAllText(Path.Combine(second, "plugged"), "");
                    expect("lblAction: Device connected, connecting to server.");
                    File.Delete(Path.Combine(deviceDir, "plugged"));
                    // Unplugging the first device brings a notification, the window is
                    // miniaturized and brought back, and the second device is connected.
                    expect("notification: Connection: ");
                    expect("window miniaturized:");
                    expect("window deminiaturized:");
                    expect("lblAction: Device connected, connecting to server.");

                    // Asks the program to quit through standard input; it must end within ten
                    // seconds with exit code 0.
                    program.StandardInput.WriteLine("quit");
                    Assert.True(program.WaitForExit(10000));
                    Assert.Equal(0, program.ExitCode);
                }
                finally
                {
                    // Kills the program when an assertion failed before it exited.
                    if (!program.HasExited)
                        program.Kill();
                }
            }
        }

        [Fact]
        public void OpenSynchronouslyFailsAtOnceWhenNothingListens()
        {
            // Port 0 lets the system pick a free port; stopping the listener leaves nothing
            // listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var connection = new ServerConnection("localhost", port, false, null);
            var stopwatch = Stopwatch.StartNew();
            Assert.False(connection.OpenSynchronously());
            // The failure must come in under five seconds.
            Assert.True(stopwatch.ElapsedMilliseconds < 5000);
        }
    }
}
