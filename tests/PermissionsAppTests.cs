/*
 * Tests PermissionsApp on real objects. CanonicalizeDacl runs on in-memory descriptors for a
 * folder and a registry key. SetTalrotroPermissions fills a live status list and progress bar.
 * RemoveWintrvRunAsAdministrator works on the current user's compatibility value for wintrv.exe.
 * The registry tests write that value first and delete it in a finally block, and ProgramTests
 * reuses DeleteFlag for the same cleanup.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share blpsp.log, the registry and one thread for the windows.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetVistaPermissions.Tests
{
public class PermissionsAppTests
{
    internal const string AppCompatKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    internal const string HkcuAppCompatKey = @"HKEY_CURRENT_USER\" + AppCompatKey;

    internal static string WintrvExe { get { return Path.Combine(WindowsUtils.GetWintrvPath(), "wintrv.exe"); } }

    [Fact]
    public void CanonicalizeDaclOrdersDenyAllowInheritedAndKeepsEveryEntry()
    {
        // Both security types are run so the ordering holds for folders and registry keys alike.
        NativeObjectSecurity[] securities = { new DirectorySecurity(), new RegistrySecurity() };
        foreach (NativeObjectSecurity security in securities)
        {
            // An explicit deny placed after an explicit allow makes this DACL non-canonical.
            security.SetSecurityDescriptorSddlForm("D:(A;;CC;;;WD)(A;ID;CC;;;SY)(D;;CC;;;BG)");
            Assert.False(security.AreAccessRulesCanonical);

            PermissionsApp.CanonicalizeDacl(security);

            Assert.True(security.AreAccessRulesCanonical);
            // Explicit deny comes first, then explicit allow, then the inherited entry; all three
            // entries are kept.
            Assert.Equal("D:(D;;CC;;;BG)(A;;CC;;;WD)(A;ID;CC;;;SY)",
                         security.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
        }
    }

    [Fact]
    public void CanonicalizeDaclLeavesCanonicalDaclAndRejectsNull()
    {
        DirectorySecurity security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm("D:(D;;CC;;;BG)(A;;CC;;;WD)");
        // A DACL already in canonical order comes back unchanged.
        PermissionsApp.CanonicalizeDacl(security);
        Assert.Equal("D:(D;;CC;;;BG)(A;;CC;;;WD)", security.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

        Assert.Throws<ArgumentNullException>(() => PermissionsApp.CanonicalizeDacl(null));
    }

    [Fact]
    public void SetTalrotroPermissionsRunsRegistryStepAfterFolderStepFails()
    {
        string logPath = Path.GetTempFileName();
        PermissionsApp app = new PermissionsApp(new Logger(logPath, LogLevel.Info));
        using (Form form = new Form())
        {
            ListBox lstStatus = new ListBox();
            ProgressBar progressBar = new ProgressBar();
            // This is the maximum MainForm sets, so the Value check below shows the bar reaches
            // its end even after a failed step.
            progressBar.Maximum = 1 + app.NumRegKeys;
            form.Controls.Add(lstStatus);
            form.Controls.Add(progressBar);
            form.Show();

            // The folder step fails but the registry step still runs and succeeds; the result is
            // false because one step failed.
            Assert.False(app.SetTalrotroPermissions("someone", false, lstStatus, progressBar));

            Assert.Equal(new[] { "Setting permissions for 'someone'", "---------------------------------------------",
                                 "Changing file permissions...  ", "*Failed",
                                 "Changing registry permissions...  ", "Success!" },
                         lstStatus.Items.Cast<string>().ToArray());
            Assert.Equal(progressBar.Maximum, progressBar.Value);
            // A red bar marks that some step failed.
            Assert.Equal(Color.Red, progressBar.ForeColor);
        }
        string log = File.ReadAllText(logPath);
        File.Delete(logPath);
        // The folder named is the parent of the tool's own folder, and the reason logged is
        // Failure, not UnhandledException.
        Assert.Contains("ActionFailedException (Failure): Error giving 'someone' permissions to path '"
                        + Path.GetDirectoryName(WindowsUtils.GetWintrvPath()) + "'", log);
    }

    [Fact]
    public void RemoveWintrvRunAsAdministratorKeepsOtherFlags()
    {
        Registry.SetValue(HkcuAppCompatKey, WintrvExe, "~ RUNASADMIN WINXPSP3");
        try
        {
            new PermissionsApp(new Logger(Path.GetTempFileName(), LogLevel.None)).RemoveWintrvRunAsAdministrator();
            // Only the RUNASADMIN token goes and both spaces around it stay, so "~ RUNASADMIN
            // WINXPSP3" becomes "~  WINXPSP3".
            Assert.Equal("~  WINXPSP3", Registry.GetValue(HkcuAppCompatKey, WintrvExe, null));
            // Closing the key writes the change to Mono's registry file at once.
            Assert.Contains(">~  WINXPSP3<", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".mono/registry/CurrentUser/software/microsoft/windows nt/currentversion/appcompatflags/layers/values.xml")));
        }
        finally
        {
            DeleteFlag();
        }
    }

    /// <summary>
    /// Opens the key for writing; the key exists because each caller set the value first.
    /// </summary>
    internal static void DeleteFlag()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppCompatKey, true))
        {
            key.DeleteValue(WintrvExe);
        }
    }
}
}
