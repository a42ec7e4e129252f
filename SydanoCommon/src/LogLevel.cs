/*
 * Log severity levels, ordered so a higher value is more severe.
 */
namespace Sydano.Common
{
    public enum LogLevel//日志
    {
        Info = 0,
        Warning,
        Error
    }
}
