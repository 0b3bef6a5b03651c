/*
 * Severity levels with ascending values, where Off is zero.
 */
namespace DorteNo.Logging
{
    public enum LogLevel
    {
        Off = 0,
        Error,
        Warning,
        Info,
        Verbose
    }
}
