/*
 * Decides whether to offer an application update. Check first reads an info file in the temp
 * directory recording an installer name and version; with no record it starts an asynchronous web
 * request for update XML when forced or when the stored last check is at least five days old. The
 * completion handler picks the highest Update element and, if newer than CurrentVersion, stores
 * its URL in DownloadUrl and calls Sender.LaunchUpdateModal. All state is static, so Sender and
 * SetLog need setting before Check for the modal to appear and messages to be logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using DorteNo.Logging;
namespace DorteNo
{
    public partial class AutoUpdate
    {
        /// <summary>
        /// One Update element of the server XML: its version attribute parsed into VersionInfo and
        /// its url attribute kept as is.
        /// </summary>
        public class UpdateInfoXml
        {
            public VersionInfo Version { get; set; }

            public string MsiUrl { get; set; }
        }

        /// <summary>
        /// Record read back from the info file: first line the file name, second the version, the
        /// file's creation time as FileDate, and each further line counted as one attempt.
        /// </summary>
        public class UpdateInfoFile
        {
            public string Filename { get; set; }

            public VersionInfo Version { get; set; }

            public DateTime FileDate { get; set; }

            public int Attempts { get; set; }
        }

        /// <summary>
        /// Minimum days since LastCheckedForUpdate before Check, finding no record, starts a web
        /// check on its own.
        /// </summary>
        private const int UPDATE_CHECK_DAYS = 5;

        private const int UPDATE_FILE_EXPIRY_DAYS = 4;

        private static readonly string updateUrl = Settings.AutoUpdateUrl;

        private static readonly string updateInfoFilename = Path.Combine(Path.GetTempPath(), "WelneRioUpdateInfo.txt");

        private static VersionInfo s_VersionInfo;

        private static ILog _log;

        private static DateTime? LastUpdateError = null;

        /// <summary>
        /// True when the last failed web check happened after the stored last-check time, e.g. a
        /// failure today against a stored check last week.
        /// </summary>
        public static bool AutoUpdateRecentlyFailed
        {
            get
            {
                if (LastUpdateError.HasValue)
                {
                    return LastUpdateError > LastCheckedForUpdate;
                }
                return false;
            }
        }

        /// <summary>
        /// Settings reads this once from the bundle's Info dictionary, so it does not move forward
        /// while the application runs.
        /// </summary>
        public static DateTime LastCheckedForUpdate => Settings.LastUpdateCheck;

        /// <summary>
        /// Parsed from Settings.Version on first use and cached; parts that do not parse become 0.
        /// </summary>
        public static VersionInfo CurrentVersion
        {
            get
            {
                if (s_VersionInfo == null)
                {
                    s_VersionInfo = new VersionInfo(Settings.Version);
                }
                return s_VersionInfo;
            }
        }

        /// <summary>
        /// When null, a newer version found still sets DownloadUrl but no update modal is launched.
        /// </summary>
        public static ViewController Sender { get; set; }

        public static string DownloadUrl { get; private set; }

        public static void Check()
        {
            Check(forceCheck: false);
        }

        /// <summary>
        /// With current version 2.0.0: no record and a last check six days ago starts a web check;
        /// a 2.1.0 record created two days ago goes to PresentUpdate, one four or more days old
        /// triggers a web check; a 1.9.0 record is deleted.
        /// </summary>
        public static void Check(bool forceCheck)
        {
            var updateInfo = ReadDownloadFileInfo();
            if (updateInfo == null)
            {
                if (forceCheck || (DateTime.Now - LastCheckedForUpdate).TotalDays >= UPDATE_CHECK_DAYS)
                {
                    StartWebVersionCheck();
                }
            }
            else if (updateInfo.Version == CurrentVersion)
            {
                DeleteDownloadFileInfo();
            }
            else if (updateInfo.Version > CurrentVersion)
            {
                if ((DateTime.Now - updateInfo.FileDate).TotalDays >= UPDATE_FILE_EXPIRY_DAYS)
                {
                    StartWebVersionCheck();
                }
                else
                {
                    PresentUpdate(updateInfo);
                }
            }
            else
            {
                // The recorded version is not greater than the running one, so the record is
                // removed.
                DeleteDownloadFileInfo();
            }
        }

        public static void StartWebVersionCheck()
        {
            Log("Starting auto update web check.");
            // Returns before the download finishes; the WebClient is disposed in the completion
            // handler once the result arrives.
            var webClient = new WebClient();
            webClient.DownloadStringCompleted += wc_DownloadStringCompleted;
            webClient.DownloadStringAsync(new Uri(updateUrl));
        }

        private static void wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // The finally block disposes the WebClient on every path, including the early return
            // for errors and cancellation.
            try
            {
                if (e.Error != null || e.Cancelled)
                {
                    if (e.Cancelled)
                    {
                        Log("Version update check cancelled.");
                    }
                    else
                    {
                        LastUpdateError = DateTime.Now;
                        Log("Error during version update check.\nERROR:" + e.Error);
                    }
                    return;
                }
                Log("Update info found.");
                var updateInfo = ParseXmlUpdateInfo(e.Result);
                if (updateInfo == null)
                {
                    Log("Invalid update info encountered.");
                }
                else
                {
                    // Stored before the version test, so DownloadUrl holds the newest URL even
                    // when no update is needed.
                    DownloadUrl = updateInfo.MsiUrl;
                    if (updateInfo.Version <= CurrentVersion)
                    {
                        Log($"Version info downloaded. No update required. Update = {updateInfo.Version}");
                    }
                    else
                    {
                        if (Sender != null)
                        {
                            Sender.LaunchUpdateModal();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error processing update info result.\r\nERROR:" + ex.ToString());
            }
            finally
            {
                ((WebClient)sender).Dispose();
            }
        }

        /// <summary>
        /// Collects every element named Update, matched case-insensitively at any depth, and keeps
        /// the highest version; the strict test lets the first of equal versions win, so 1.2.0,
        /// 1.10.0, 1.10.0 selects the first 1.10.0. No Update elements or malformed XML give null,
        /// the latter after logging.
        /// </summary>
        private static UpdateInfoXml ParseXmlUpdateInfo(string xmlData)
        {
            try
            {
                var list = new List<UpdateInfoXml>();
                using (var input = new StringReader(xmlData))
                {
                    using (var xmlReader = XmlReader.Create(input))
                    {
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element && string.Compare(xmlReader.Name, "Update", ignoreCase: true) == 0)
                            {
                                list.Add(new UpdateInfoXml
                                {
                                    MsiUrl = xmlReader["url"],
                                    Version = new VersionInfo(xmlReader["version"])
                                });
                            }
                        }
                    }
                }
                UpdateInfoXml updateInfoXml = null;
                for (var i = 0; i < list.Count; i++)
                {
                    if (updateInfoXml == null || updateInfoXml.Version < list[i].Version)
                    {
                        updateInfoXml = list[i];
                    }
                }
                return updateInfoXml;
            }
            catch (Exception ex)
            {
                Log("Error parsing update XML.\r\nERROR:" + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Replaces any existing record with two lines, the file name and the version, each ending
        /// in CRLF, and returns a record dated now; on failure it logs and returns null.
        /// </summary>
        private static UpdateInfoFile WriteDownloadFileInfo(string file, VersionInfo newVersion)
        {
            try
            {
                DeleteDownloadFileInfo();
                File.WriteAllText(updateInfoFilename, string.Format("{0}\r\n{1}\r\n", file, newVersion));
                return new UpdateInfoFile
                {
                    Filename = file,
                    Version = newVersion,
                    FileDate = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Log("Failed to write download info file. \r\nError:" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null with no file, on a read failure, or with fewer than three lines, deleting
        /// the file in that case; "setup.msi\r\n2.1.0\r\n\r\n" reads as three lines, giving version
        /// 2.1.0 and Attempts 1.
        /// </summary>
        public static UpdateInfoFile ReadDownloadFileInfo()
        {
            try
            {
                if (File.Exists(updateInfoFilename))
                {
                    var creationTime = File.GetCreationTime(updateInfoFilename);
                    var array = File.ReadAllLines(updateInfoFilename);
                    if (array.Length < 3)
                    {
                        DeleteDownloadFileInfo();
                        return null;
                    }
                    var newVersion = new VersionInfo(array[1]);
                    return new UpdateInfoFile
                    {
                        Filename = array[0],
                        Version = newVersion,
                        FileDate = creationTime,
                        Attempts = array.Length - 2
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Log("Failed to read download info file. \r\nError:" + ex.ToString());
                return null;
            }
        }

        private static void DeleteDownloadFileInfo()
        {
            try
            {
                if (File.Exists(updateInfoFilename))
                {
                    File.Delete(updateInfoFilename);
                }
            }
            catch (Exception ex)
            {
                Log("Failed to delete download info file.\r\nError:" + ex.ToString());
            }
        }

        private static void PresentUpdate(UpdateInfoFile updateInfo)
        {
            DownloadUrl = updateInfo.Filename;
            if (Sender != null)
            {
                Sender.LaunchUpdateModal();
            }
        }

        private static void UpdateVersionInfoWithAttempt()
        {
            try
            {
                if (File.Exists(updateInfoFilename))
                {
                    // Each appended line break becomes one more line, which ReadDownloadFileInfo
                    // counts as one more attempt.
                    File.AppendAllText(updateInfoFilename, "\r\n");
                }
            }
            catch (Exception ex)
            {
                Log("Failed to update download info file.\r\nError:" + ex.ToString());
            }
        }

        /// <summary>
        /// Downloads synchronously into the temp directory under the URL's last path segment, so a
        /// URL ending in /files/setup.msi saves to setup.msi there, replacing any earlier file;
        /// returns the local path, or null after logging any failure.
        /// </summary>
        private static string DownloadTempFile(WebClient wc, string url)
        {
            string text = null;
            try
            {
                var uri = new Uri(url);
                text = Path.Combine(Path.GetTempPath(), uri.Segments[uri.Segments.Length - 1]);
                if (File.Exists(text))
                {
                    File.Delete(text);
                }
                wc.DownloadFile(uri, text);
                return text;
            }
            catch (Exception ex)
            {
                Log(string.Format("Error downloading temp file\nFrom:{0}\nTo:{1}\nError:{2}", url, text, ex.ToString()));
                return null;
            }
        }

        /// <summary>
        /// Does nothing until SetLog supplies a logger, and writes every message, errors included,
        /// at Info level.
        /// </summary>
        private static void Log(string message)
        {
            if (_log != null)
            {
                _log.Log(LogLevel.Info, message);
            }
        }

        public static void SetLog(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, e.g. {0x0A, 0xFF} gives "0AFF"; null or
        /// empty input gives an empty string.
        /// </summary>
        public static string ByteArray2String(byte[] array)
        {
            if (array == null || array.Length == 0)
            {
                return string.Empty;
            }
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < array.Length; i++)
            {
                text.AppendFormat("{0:X2}", array[i]);
            }
            return text.ToString();
        }
    }
}
