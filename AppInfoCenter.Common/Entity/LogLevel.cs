/*
 * Severity levels numbered 1 to 4 in rising order; default(LogLevel) is 0, which is not a named
 * member.
 */
namespace AppInfoCenter.Common.Entity
{
    public enum LogLevel
    {
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4
    }
}
