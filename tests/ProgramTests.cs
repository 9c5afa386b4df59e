/*
 * Runs Program.Main in the same process and checks its exit code, the shared log and the
 * wintrv.exe flag left in the registry. RunMain returns the exit code and the log text joined by a
 * newline. WithFlag sets the flag to RUNASADMIN before the run, reads it back afterwards and
 * always deletes it. The window test drives MainForm directly.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SetVistaPermissions.Tests
{
public class ProgramTests
{
    private static string RunMain(params string[] args)
    {
        // Logger only appends, so the file is deleted first to leave just this run's lines.
        File.Delete(PermissionsApp.LogPath);
        int exitCode = Program.Main(args);
        string log = File.Exists(PermissionsApp.LogPath) ? File.ReadAllText(PermissionsApp.LogPath) : "";
        return exitCode + "\n" + log;
    }

    private static string WithFlag(string[] args, out string flags)
    {
        Registry.SetValue(PermissionsAppTests.HkcuAppCompatKey, PermissionsAppTests.WintrvExe, "RUNASADMIN");
        try
        {
            string result = RunMain(args);
            flags = (string)Registry.GetValue(PermissionsAppTests.HkcuAppCompatKey, PermissionsAppTests.WintrvExe, null);
            return result;
        }
        finally
        {
            PermissionsAppTests.DeleteFlag();
        }
    }

    [Fact]
    public void AutoRunsForCurrentUserAndRemovesFlag()
    {
        string flags;
        string result = WithFlag(new[] { "/auto" }, out flags);
        // The exit code is 1 because the folder step fails as in PermissionsAppTests, yet removal
        // still runs.
        Assert.StartsWith("1\n", result);
        Assert.Contains("userName(" + System.Environment.UserDomainName + "\\" + System.Environment.UserName + ")", result);
        // Removing the only token leaves an empty string rather than deleting the value.
        Assert.Equal("", flags);
    }

    [Fact]
    public void FileSettingsAreUsed()
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "UserName=Talrotro Users", "IsGroup=true", "RemoveRunAsAdministrator=false" });
        string flags;
        string result = WithFlag(new[] { "/file", path }, out flags);
        File.Delete(path);
        // The log prints the bool as "True" although the file says "true".
        Assert.Contains("UserName=Talrotro Users, IsGroup=True", result);
        Assert.Contains("userName(Talrotro Users)", result);
        // RemoveRunAsAdministrator=false leaves the flag as it was.
        Assert.Equal("RUNASADMIN", flags);
    }

    [Fact]
    public void UnknownSettingOrArgumentExitsWithOneAndChangesNothing()
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "UserName=someone", "Colour=blue" });
        string flags;
        string result = WithFlag(new[] { "/file", path }, out flags);
        File.Delete(path);
        // The valid UserName line before the bad one does not matter; the run stops before
        // "Automated run" is logged and before the flag is touched.
        Assert.StartsWith("1\n", result);
        Assert.Contains("Invalid line in settings file " + path + ": Colour=blue", result);
        Assert.DoesNotContain("Automated run", result);
        Assert.Equal("RUNASADMIN", flags);

        // An unknown argument returns 1 from the usage branch.
        Assert.Equal(1, Program.Main(new[] { "/unknown" }));
    }

    [Fact]
    public void WindowButtonFillsStatusListAndProgressBar()
    {
        File.Delete(PermissionsApp.LogPath);
        Logger log = new Logger(PermissionsApp.LogPath, LogLevel.Info);
        using (MainForm form = new MainForm(new PermissionsApp(log), log, "someone"))
        using (Timer answerNo = new Timer())
        {
            // Answers the modal question with No, so that the click returns.
            answerNo.Interval = 200;
            answerNo.Tick += (sender, e) =>
            {
                // The timer fires inside the message loop of the modal box. Every open form except
                // the main window gets No, which closes the box so PerformClick returns; ToArray
                // copies the list before any form closes.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    box.DialogResult = DialogResult.No;
                }
            };
            form.Show();
            form.txtUserName.Text = "typed user";
            answerNo.Start();
            form.btnSetPermissions.PerformClick();

            // The click passes the typed text, not the "someone" given to the constructor.
            Assert.Equal("Setting permissions for 'typed user'", form.lstStatus.Items[0]);
            Assert.Equal("Success!", form.lstStatus.Items[form.lstStatus.Items.Count - 1]);
            Assert.Equal(form.progressBar.Maximum, form.progressBar.Value);
        }
    }
}
}
