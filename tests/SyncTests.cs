using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorteNo.Interface;
using DorteNo.MessageProcessing;
using HidDeviceStandIn;
using Xunit;

namespace DorteNo.Tests
{
    public class SyncTests
    {
        private class TestEnvironment : IEnvironmentManager
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public bool IsNetworkAvailable => true;
            public void ConnectionStatus(object sender, bool usbConnected, bool serverConnected) { }
            public void PostMessage(string title, string message) => Events.Add("message:" + title);
            public void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage) => Events.Add(string.Format("progress:{0}/{1}:{2}", bytesSent, totalBytes, displayMessage));
            public void NotifyIdle(object sender) => Events.Add("idle");
            public void NotifyVersionUpdate(object sender) => Events.Add("version:" + ((DeviceConnectionManager)sender).VersionInfo.FirmwareMajorVersion);
        }

        private static string Next(BlockingCollection<string> items)
        {
            string item;
            Assert.True(items.TryTake(out item, 10000), "nothing came");
            return item;
        }

        [Fact]
        public void MessagesAreRelayedBetweenDeviceAndServer()
        {
            string deviceDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(deviceDir);
            File.WriteAllText(Path.Combine(deviceDir, "plugged"), "");
            StandInDeviceList list = StandInDeviceList.Install(deviceDir);
            var listener = new TcpListener(IPAddress.Loopback, Settings.TerminalServerPort);
            listener.Start();
            var environment = new TestEnvironment();
            System.Threading.SpinWait.SpinUntil(() => list.GetHidDevices().Any(), 5000);
            var manager = new DeviceConnectionManager(list.GetHidDevices().First().DevicePath, environment, null);
            manager.UsbConnect();

            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
            var server = new ServerStreamProcessor();
            var replies = new BlockingCollection<string>();
            server.SetProcessingFunctions((type, start, length, buffer) => replies.Add(string.Format("{0:X2}:{1}", type, BitConverter.ToString(buffer, start, length))), () => { }, ex => { });
            server.StartReceiving(listener.AcceptTcpClient().GetStream(), 1024, null);
            try
            {
                server.SendMessage(0x11, null);
                Assert.StartsWith("11:A0-A1-A2", Next(replies));
                Assert.Equal("version:3", Next(environment.Events));

                byte[] details = new byte[] { 1, 0, 100, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("Aiding")).ToArray();
                server.SendMessage(0xF3, details);
                Assert.Equal("F3:00", Next(replies));
                Assert.Equal("progress:0/100:Aiding", Next(environment.Events));
                byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                server.SendMessage(0xFD, data);
                Assert.Equal("progress:100/100:", Next(environment.Events));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(deviceDir, "received.bin")));

                server.SendMessage(0xF7, null);
                Assert.Equal("F7:02", Next(replies));
                server.SendMessage(0xF4, null);
                Assert.Equal("F4:00", Next(replies));
                Assert.Equal("idle", Next(environment.Events));
            }
            finally
            {
                server.CloseStream();
                listener.Stop();
                File.Delete(Path.Combine(deviceDir, "plugged"));
            }
        }

        [Fact]
        public void OpenSynchronouslyFailsAtOnceWhenNothingListens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var connection = new ServerConnection("localhost", port, false, null);
            var stopwatch = Stopwatch.StartNew();
            Assert.False(connection.OpenSynchronously());
            Assert.True(stopwatch.ElapsedMilliseconds < 5000);
        }
    }
}
