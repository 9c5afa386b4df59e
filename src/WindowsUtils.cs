using System;
using System.IO;
using System.Windows.Forms;

namespace SetVistaPermissions
{
public static class WindowsUtils
{
    /// <summary>
    /// The folder this tool runs from, which is the folder wintrv.exe is installed in.
    /// </summary>
    public static string GetWintrvPath()
    {
        return Application.StartupPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Logs the exception and each inner exception at Error, with their stack traces at Debug.
    /// </summary>
    public static void LogException(Logger log, Exception ex)
    {
        for (Exception current = ex; current != null; current = current.InnerException)
        {
            string reason = "";
            ActionFailedException failed = current as ActionFailedException;
            if (failed != null)
            {
                reason = " (" + failed.FailureReason + ")";
            }
            log.Log(LogLevel.Error, current.GetType().FullName + reason + ": " + current.Message);
            if (current.StackTrace != null)
            {
                log.Log(LogLevel.Debug, current.StackTrace);
            }
        }
    }
}
}
