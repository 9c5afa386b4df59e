/*
 * Public log levels run from Fatal (0) to Debug (4), with None last (5).
 */
namespace SetVistaPermissions
{
    public enum LogLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        None
    }
}
