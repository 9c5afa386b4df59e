using System;
using System.IO;

namespace SetVistaPermissions
{
/// <summary>
/// Appends timestamped lines to a log file, each written through at once.
/// </summary>
public class Logger
{
    private string m_path;
    private LogLevel m_level;

    public Logger(string path, LogLevel level)
    {
        m_path = path;
        m_level = level;
    }

    public void Log(string message)
    {
        Log(LogLevel.Info, message);
    }

    /// <summary>
    /// Writes the message when its level is at or below the logger's level.
    /// </summary>
    public void Log(LogLevel level, string message)
    {
        if (level > m_level)
        {
            return;
        }
        File.AppendAllText(m_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
    }
}
}
