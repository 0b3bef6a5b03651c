/*
 * Checks AutoUpdate against a local HTTP feed. Before each test the saved update record is
 * deleted, console output is captured, a static field of ViewController is reset, and AutoUpdate
 * gets a log that queues every message. A background thread answers every request on the host of
 * Settings.AutoUpdateUrl with an update list whose second entry has version feedVersion, and it
 * counts the requests. Tests then take the log line by line, look for "sheet shown" in the
 * captured output and compare AutoUpdate.DownloadUrl.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using DorteNo.Logging;
using Xunit;

namespace DorteNo.Tests
{
    public class AutoUpdateTests : IDisposable
    {
        /// <summary>
        /// Queues each message whatever its level or data, so a test can take them in the order
        /// they were logged.
        /// </summary>
        private class TestLog : ILog
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public void Log(LogLevel logLevel, string message) => Lines.Add(message);
            public void Log(LogLevel logLevel, string message, byte[] data) => Lines.Add(message);
        }

        private readonly StringWriter output = new StringWriter();
        private readonly TestLog log = new TestLog();
        private readonly HttpListener feed = new HttpListener();
        /// <summary>
        /// Deleted both before and after each test, so a saved update from one test never reaches
        /// the next.
        /// </summary>
        private readonly string record = Path.Combine(Path.GetTempPath(), "WelneRioUpdateInfo.txt");
        /// <summary>
        /// Incremented on the serving thread with Interlocked; it stays 0 when no web check was
        /// made.
        /// </summary>
        private int feedRequests;
        /// <summary>
        /// Read by the serving thread when a request arrives, so a test sets it before calling
        /// AutoUpdate.Check.
        /// </summary>
        private string feedVersion;

        public AutoUpdateTests()
        {
            File.Delete(record);
            Console.SetOut(output);
            new ViewController(IntPtr.Zero);
            // Static state outlives each test instance, so the field is set back to false before
            // every test.
            typeof(ViewController).GetField("notificationModalVisible", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            AutoUpdate.SetLog(log);
            // Listens on the root of the feed's host and port, because new Uri(url, "/") drops the
            // path, so any path there is answered.
            feed.Prefixes.Add(new Uri(new Uri(Settings.AutoUpdateUrl), "/").ToString());
            feed.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            feed.Close();
            File.Delete(record);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request comes; the catch below ends the thread when this
                    // fails with an HttpListenerException.
                    HttpListenerContext context = feed.GetContext();
                    Interlocked.Increment(ref feedRequests);
                    // An older 0.9.0 entry comes first, so the check must compare versions rather
                    // than take the first entry; the url of each entry ends in its version.
                    byte[] xml = Encoding.UTF8.GetBytes(string.Format("<Updates><Update version=\"0.9.0\" url=\"http://localhost/old\"/><Update version=\"{0}\" url=\"http://localhost/{0}\"/></Updates>", feedVersion));
                    context.Response.OutputStream.Write(xml, 0, xml.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
        }

        private string NextLogLine()
        {
            string line;
            // Waits up to ten seconds for the next message and fails the test if none comes.
            Assert.True(log.Lines.TryTake(out line, 10000), "nothing was logged");
            return line;
        }

        [Fact]
        public void WebCheckPromptsOnlyForANewerVersion()
        {
            // The feed offers only the running version, so no update is due and no sheet may
            // appear.
            feedVersion = Settings.Version;
            AutoUpdate.Check(true);
            Assert.Equal("Starting auto update web check.", NextLogLine());
            Assert.Equal("Update info found.", NextLogLine());
            Assert.StartsWith("Version info downloaded. No update required.", NextLogLine());
            Assert.DoesNotContain("sheet shown", output.ToString());

            feedVersion = "1.10.0";
            AutoUpdate.Check(true);
            // The sheet may appear after Check returns, so the captured output is polled for up to
            // ten seconds.
            Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("sheet shown: ModalDialogController"), 10000));
            Assert.Equal("http://localhost/1.10.0", AutoUpdate.DownloadUrl);
        }

        [Fact]
        public void SavedNewerDownloadIsPresentedWithoutAWebCheck()
        {
            // A saved download with version 2.0.0, so Check() with no argument presents it from
            // the record; feedRequests staying 0 shows that no web request was sent.
            File.WriteAllText(record, "http://localhost/saved.pkg\r\n2.0.0\r\n\r\n");
            AutoUpdate.Check();
            Assert.Contains("sheet shown: ModalDialogController", output.ToString());
            Assert.Equal("http://localhost/saved.pkg", AutoUpdate.DownloadUrl);
            Assert.Equal(0, feedRequests);
        }
    }
}
