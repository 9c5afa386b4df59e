/*
 * Chooses from the command line between opening the window and running unattended, then gathers
 * the settings. An unattended run calls SetTalrotroPermissions and then, when enabled,
 * RemoveWintrvRunAsAdministrator, and their outcome becomes the exit code. Settings start from
 * defaults, and ReadSettings overwrites them through ref parameters. The Logger is created only
 * afterwards, so a LogLevel read from the file applies to the whole run, including the logging of
 * a settings error.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SetVistaPermissions
{
internal static class Program
{
    private const string c_Usage = "Usage: SetVistaPermissions [/auto | /file PATH]";

    /// <summary>
    /// No argument opens the window; /auto runs with default settings; /file PATH runs with the
    /// settings in PATH. An automated run returns 0 when every step succeeded, 1 otherwise.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        AutomateAction action;
        string settingsPath = null;
        // Arguments must match one form exactly; for example "/auto extra", or "/file" with no
        // path, falls to the usage branch and returns 1 before any log is written.
        if (args.Length == 0)
        {
            action = AutomateAction.None;
        }
        else if (args.Length == 1 && args[0] == "/auto")
        {
            action = AutomateAction.Default;
        }
        else if (args.Length == 2 && args[0] == "/file")
        {
            action = AutomateAction.FromFile;
            settingsPath = args[1];
        }
        else
        {
            Console.Error.WriteLine(c_Usage);
            return 1;
        }

        // Default settings: the current user, not a group, and the flag removed as recommended.
        string userName = Environment.UserDomainName + "\\" + Environment.UserName;
        bool isGroup = false;
        bool removeRunAsAdministrator = true;
        LogLevel logLevel = LogLevel.Info;
        string settingsError = null;
        if (action == AutomateAction.FromFile)
        {
            settingsError = ReadSettings(settingsPath, ref userName, ref isGroup, ref removeRunAsAdministrator, ref logLevel);
        }

        Logger log = new Logger(PermissionsApp.LogPath, logLevel);
        // A bad settings file ends the run here, before PermissionsApp is built, so no permission
        // or flag is touched.
        if (settingsError != null)
        {
            Console.Error.WriteLine(settingsError);
            log.Log(LogLevel.Error, settingsError);
            return 1;
        }
        PermissionsApp app = new PermissionsApp(log);

        if (action == AutomateAction.None)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(app, log, userName));
            // Window mode returns 0 whatever happens inside the window.
            return 0;
        }

        log.Log("Automated run (" + action + "): UserName=" + userName + ", IsGroup=" + isGroup +
                ", RemoveRunAsAdministrator=" + removeRunAsAdministrator);
        // An unattended run has no list or bar, so a failed step shows only in the false result
        // and in the log.
        bool succeeded = app.SetTalrotroPermissions(userName, isGroup, null, null);
        // Removal is still tried when the permissions step failed, and a failed removal also makes
        // the exit code 1.
        if (removeRunAsAdministrator)
        {
            try
            {
                app.RemoveWintrvRunAsAdministrator();
                log.Log("Removed RUNASADMIN for wintrv.exe");
            }
            catch (ActionFailedException ex)
            {
                WindowsUtils.LogException(log, ex);
                succeeded = false;
            }
        }
        return succeeded ? 0 : 1;
    }

    /// <summary>
    /// Reads Name=Value lines; a name left out keeps its value. Returns an error message, or null
    /// when every line was read.
    /// </summary>
    private static string ReadSettings(string path, ref string userName, ref bool isGroup,
                                       ref bool removeRunAsAdministrator, ref LogLevel logLevel)
    {
        if (!File.Exists(path))
        {
            return "Settings file not found: " + path;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0)
            {
                continue;
            }
            // The line is split at its first '=', so "UserName=a=b" gives "a=b"; a line with no
            // '=' gets an empty name and is reported as invalid.
            int equals = line.IndexOf('=');
            string name = equals < 0 ? "" : line.Substring(0, equals).Trim();
            string value = equals < 0 ? "" : line.Substring(equals + 1).Trim();
            bool parsed = false;
            if (name == "UserName")
            {
                userName = value;
                parsed = true;
            }
            else if (name == "IsGroup")
            {
                // bool.TryParse ignores case, so "true" and "True" both parse; any other text
                // leaves parsed false.
                parsed = bool.TryParse(value, out isGroup);
            }
            else if (name == "RemoveRunAsAdministrator")
            {
                parsed = bool.TryParse(value, out removeRunAsAdministrator);
            }
            else if (name == "LogLevel" && Enum.IsDefined(typeof(LogLevel), value))
            {
                logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), value);
                parsed = true;
            }
            // Reading stops at the first invalid line; a name given twice keeps its last value.
            if (!parsed)
            {
                return "Invalid line in settings file " + path + ": " + line;
            }
        }
        return null;
    }
}
}
