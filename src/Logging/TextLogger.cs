namespace DorteNo.Logging
{
    using System;
    using System.IO;

    /// <summary>
    /// Appends one line per call (time, level, message and any data as hex) to a text file in the
    /// temp folder; every instance shares the file and one lock.
    /// </summary>
    public class TextLogger : ILog
    {
        private static readonly object s_FileLock = new object();

        private static readonly string s_LogFilePath = Path.Combine(Path.GetTempPath(), "DorteNo.log");

        public void Log(LogLevel logLevel, string message)
        {
            Log(logLevel, message, null);
        }

        public void Log(LogLevel logLevel, string message, byte[] data)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, logLevel, message);
            if (data != null)
            {
                line += " " + AutoUpdate.ByteArray2String(data);
            }
            lock (s_FileLock)
            {
                File.AppendAllText(s_LogFilePath, line + Environment.NewLine);
            }
        }
    }
}
