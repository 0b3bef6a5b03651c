/*
 * Logging sink that takes a level, a message and optional raw bytes.
 */
namespace DorteNo.Logging
{
    public interface ILog
    {
        void Log(LogLevel logLevel, string message);
        void Log(LogLevel logLevel, string message, byte[] data);
    }
}
