/*
 * Grants a given user or group access to the product's install directory and to a fixed set of
 * HKLM registry keys, and clears a per-user run-as-administrator compatibility flag.
 * SetTalrotroPermissions drives the work by calling SetFilePermissions and then SetRegPermissions
 * once per entry in c_JaltetraRegKeys, reporting to an optional ListBox and ProgressBar and
 * logging through the shared Logger. Both setters read the current ACL, pass it through
 * CanonicalizeDacl, add one allow rule and write the ACL back. Failures reach
 * SetTalrotroPermissions wrapped in ActionFailedException and are caught per step, so a file
 * failure does not stop the registry step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security;
using System.Security.Permissions;
using System.IO;

using Microsoft.Win32;
using System.Drawing;

namespace SetVistaPermissions
{
public class PermissionsApp
{
    /// <summary>
    /// Opened under Registry.CurrentUser; each value name is a full executable path and its string
    /// data holds compatibility flags.
    /// </summary>
    private const string c_AppCompatRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    /// <summary>
    /// Text of a yes/no prompt about removing the run-as-administrator setting; it is internal so
    /// other classes can show it.
    /// </summary>
    internal const string c_AskBeforeChangeCompatOptions =
@"Windows Vista or later OS allows users to set programs to always run as
an administrator. Talrotro is not required to run as an administrator,
and, in fact, various problems can be caused if this is set. It is
recommended that if this option has been set, it should be removed so
Talrotro will run as a normal user.  
Do you want this tool to remove administrative priviledges?
(Y)es is recommened (y/n): ";
    
    /// <summary>
    /// Subkeys opened under Registry.LocalMachine in array order; the array length also sets
    /// NumRegKeys and the registry step's progress amount.
    /// </summary>
    private static string[] c_JaltetraRegKeys =
    {
        @"SOFTWARE\Talrotro L.P.",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Talrotro DDE Server",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Talrotro Excel Tools"
    };
    
    /// <summary>
    /// Rights granted on each key cover reading, writing, creating, enumerating and deleting,
    /// notification and reading permissions, but not changing permissions or taking ownership.
    /// </summary>
    private const RegistryRights JaltetraRegKeyRights = RegistryRights.QueryValues |
                                                   RegistryRights.SetValue |
                                                   RegistryRights.CreateSubKey |
                                                   RegistryRights.EnumerateSubKeys |
                                                   RegistryRights.Notify |
                                                   RegistryRights.Delete |
                                                   RegistryRights.ReadPermissions;

    /// <summary>
    /// Shared by every method and used without a null check, so the constructor must be given a
    /// non-null logger.
    /// </summary>
    private Logger m_log;

    public PermissionsApp(Logger log)
    {
        m_log = log;
    }

    /// <summary>
    /// Equals the amount the registry step adds to the progress bar.
    /// </summary>
    public int NumRegKeys { get { return c_JaltetraRegKeys.Length; } }
    
    /// <summary>
    /// A null list box means no UI, so the method returns without doing anything.
    /// </summary>
    private void UpdateDisplay(ListBox lstStatus, string message)
    {
        if (lstStatus == null)
        {
            return;
        }
        lstStatus.Items.Add(message);
        // Scrolls so the newest item sits on the last visible row; e.g. height 130 and item height
        // 13 show 10 rows, and with 25 items TopIndex becomes 15, showing items 15 to 24.
        int itemsDisplayed = lstStatus.Height / lstStatus.ItemHeight;
        lstStatus.TopIndex = lstStatus.Items.Count - itemsDisplayed;

        // Pumps the message queue so the list repaints while the permission work runs
        // synchronously on the UI thread.
        Application.DoEvents();
    }
    
    /// <summary>
    /// Progress is cumulative: the file step adds 1 and the registry step adds NumRegKeys, so the
    /// bar's Maximum must cover 1 + NumRegKeys or setting Value throws.
    /// </summary>
    private void UpdateProgress(ProgressBar progressBar, int amount)
    {
        if (progressBar == null)
        {
            return;
        }
        progressBar.Value += amount;

        Application.DoEvents();
    }
    
    /// <summary>
    /// Marks a failure by colouring the bar; there is no DoEvents here, so the repaint waits for
    /// the next message pump.
    /// </summary>
    private void UpdateProgress(ProgressBar progressBar, Color color)
    {
        if (progressBar == null)
        {
            return;
        }
        progressBar.ForeColor = color;
    }

    /// <summary>
    /// Returns true only when both steps succeed; the bar still advances by the full 1 + NumRegKeys
    /// whether or not a step fails.
    /// </summary>
    public bool SetTalrotroPermissions(string userName, bool isGroup, ListBox lstStatus, ProgressBar progressBar)
    {
        bool anyStepFailed = false;
        
        UpdateDisplay(lstStatus, "Setting permissions for '" + userName + "'");
        UpdateDisplay(lstStatus, "---------------------------------------------");

        try
        {
            // GIVE USER PERMISSIONS FOR ALL TALROTRO FILES
            UpdateDisplay(lstStatus, "Changing file permissions...  ");

            SetFilePermissions(userName);

            UpdateDisplay(lstStatus, "Success");
        }
        catch (Exception ex)
        {
            UpdateProgress(progressBar, Color.Red);
            UpdateDisplay(lstStatus, "*Failed");
            m_log.Log("**ERROR**");
            WindowsUtils.LogException(m_log, ex);
            anyStepFailed = true;
        }
        
        // update progress bar 1 after file permission changes
        UpdateProgress(progressBar, 1);

        try
        {
            // GIVE USER PERMISSIONS FOR ALL TALROTRO REGISTRY KEYS
            UpdateDisplay(lstStatus, "Changing registry permissions...  ");

            // The first key that throws ends the loop, so later keys are not tried, while keys
            // already changed keep their new rule.
            foreach (string keyName in c_JaltetraRegKeys)
            {
                // SetRegPermissions returns quietly when a key does not exist, so the log line
                // below is written for missing keys too.
                SetRegPermissions(Registry.LocalMachine, keyName, userName);
                m_log.Log("Changed permissions for key '" + keyName + "'");
            }

            UpdateDisplay(lstStatus, "Success!");
        }
        catch (Exception ex)
        {
            UpdateProgress(progressBar, Color.Red);
            UpdateDisplay(lstStatus, "*Failed");
            m_log.Log("**ERROR**");
            WindowsUtils.LogException(m_log, ex);
            anyStepFailed = true;
        }

        // update progress bar registry permissions
        UpdateProgress(progressBar, c_JaltetraRegKeys.Length);

        return (!anyStepFailed);
    }

    /// <summary>
    /// Puts explicit deny ACEs first, explicit allow ACEs next and inherited ACEs last, then writes
    /// the result back through SDDL, because adding a rule to an ACL that is not in canonical order
    /// fails.
    /// </summary>
    internal static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
    {
        if (objectSecurity == null)
        {
            throw new ArgumentNullException("objectSecurity");
        }
        // Already canonical ACLs are left untouched, so nothing is rewritten in the common case.
        if (objectSecurity.AreAccessRulesCanonical)
        {
            return;
        }

        // A canonicalized DACL must have ACES sorted according to the following order:
        //   1. Access-denied on object
        //   2. Access-denied
        //   3. Access-allowed on object
        //   4. Access-allowed
        //   5. All inherited ACEs 
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

        List<CommonAce> implicitDenyDacl = new List<CommonAce>();
        List<CommonAce> implicitDenyObjectDacl = new List<CommonAce>();
        List<CommonAce> inheritedDacl = new List<CommonAce>();
        List<CommonAce> implicitAllowDacl = new List<CommonAce>();
        List<CommonAce> implicitAllowObjectDacl = new List<CommonAce>();

        // Inherited ACEs keep their original relative order at the end, whatever their type.
        foreach (GenericAce ace in descriptor.DiscretionaryAcl)
        {
            CommonAce commonAce = (CommonAce)ace;
            if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
            {
                inheritedDacl.Add(commonAce);
            }
            else
            {
                // Explicit ACEs of any other type go into no list, which makes the count check
                // below stop the rewrite.
                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        implicitAllowDacl.Add(commonAce);
                        break;
                    case AceType.AccessDenied:
                        implicitDenyDacl.Add(commonAce);
                        break;
                    case AceType.AccessAllowedObject:
                        implicitAllowObjectDacl.Add(commonAce);
                        break;
                    case AceType.AccessDeniedObject:
                        implicitDenyObjectDacl.Add(commonAce);
                        break;
                }
            }
        }

        // Time to reconstruct the ACLS in their canonical order                
        int aceIndex = 0;
        // Built with the same revision as the original and its ACE count as capacity.
        RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);

        // Each lambda bumps aceIndex, so every list is appended after the previous one; e.g.
        // [allow A, deny B, inherited C] becomes [deny B, allow A, inherited C].
        implicitDenyDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
        implicitDenyObjectDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
        implicitAllowDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
        implicitAllowObjectDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));
        inheritedDacl.ForEach(x => newDacl.InsertAce(aceIndex++, x));

		if(aceIndex != descriptor.DiscretionaryAcl.Count)
		{
			// this logic defends against possibility in which the sorting process loses
			// a rule. This guarantees that we do not overwrite the original permissions, with
			// possibility of data loss.
			return;
		}
        // Now just set the raw security descriptor to the objects security descriptor
        descriptor.DiscretionaryAcl = newDacl;
        // Only the access section is written back, so owner and group in objectSecurity are not
        // changed.
        objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access));
    }
    
    /// <summary>
    /// Grants the user full control on the parent directory of the path from GetWintrvPath,
    /// inherited by subfolders and files, and wraps every failure in ActionFailedException.
    /// </summary>
    private void SetFilePermissions(string userName)
    {
        m_log.Log("Working on setting FILE permissions for userName(" + userName + ")");
        
        string WintrvPath = WindowsUtils.GetWintrvPath();
        string FentatraPath = Path.GetDirectoryName(WintrvPath);
        try
        {
            // Create a full permission FileIOPermissionAccess
            FileIOPermission fPerm = new FileIOPermission(FileIOPermissionAccess.AllAccess, FentatraPath);
            // Demand throws SecurityException, a SystemException, which the second catch below
            // wraps as a Failure.
            fPerm.Demand();
            
            DirectoryInfo fentatraDir = new DirectoryInfo(FentatraPath);
            m_log.Log("About to GetAccessControl for file path(" + FentatraPath + ")");
            DirectorySecurity fentatraSec = fentatraDir.GetAccessControl();
            m_log.Log("About to place ACL in canonical form...");
            // Must run before AddAccessRule, which cannot add to a non-canonical ACL.
            CanonicalizeDacl(fentatraSec);

            m_log.Log("About to create new FileSystemAccessRule...");
            FileSystemAccessRule FsRule = new FileSystemAccessRule(userName,
                                                                              FileSystemRights.FullControl,
                                                                              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                              PropagationFlags.None,
                                                                              AccessControlType.Allow);
            m_log.Log("About to AddAccessRule for directory...");
            fentatraSec.AddAccessRule(FsRule);
            m_log.Log("About to SetAccessControl for directory...");
            // Nothing changes on disk until this call; the earlier steps only edit the in-memory
            // DirectorySecurity.
            fentatraDir.SetAccessControl(fentatraSec);
            m_log.Log("Finished SetAccessControl for directory.");
        }
        catch (UnauthorizedAccessException ex)
        {
            // This catch must stay ahead of the SystemException catch, since
            // UnauthorizedAccessException derives from SystemException and would otherwise get the
            // generic message.
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "Current user does not have adequate permissions to: " + FentatraPath + 
                                            "\nThis error can occur if this tool is not run as an administrator.",
                                            ex);
        }
        catch(System.SystemException ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "Error giving '" + userName + "' permissions to path '" + FentatraPath + "'",
                                            ex);
        }
        catch(Exception ex)
        {
            // Only exceptions outside SystemException reach here and are tagged
            // UnhandledException.
            throw new ActionFailedException(ActionFailedException.Reason.UnhandledException,
                                            "Error giving '" + userName + "' permissions to path '" + FentatraPath + "'",
                                            ex);
        }        
        
    }

    /// <summary>
    /// Adds an allow rule with JaltetraRegKeyRights for the user to one key; a missing key is
    /// logged and skipped without an error.
    /// </summary>
    private void SetRegPermissions(RegistryKey rootKey, string subKey, string userName)
    {
        // Used only for the permission demand and error text; Path.Combine joins with a backslash,
        // e.g. "HKEY_LOCAL_MACHINE" and "SOFTWARE\Talrotro L.P." give
        // "HKEY_LOCAL_MACHINE\SOFTWARE\Talrotro L.P.".
        string regKeyPath = Path.Combine(rootKey.Name, subKey);
        RegistryKey regKey = null;
        
        try
        {
            m_log.Log("Working on setting registry permissions for key(" + subKey + ")userName(" + userName + ")");
            RegistryPermission regPerm = new RegistryPermission(RegistryPermissionAccess.Write, regKeyPath);
            regPerm.Demand();
            
            // ReadWriteSubTree opens the key writable so SetAccessControl can succeed; the result
            // is null when the key is absent.
            regKey = rootKey.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if(regKey == null)
            {
                m_log.Log("Did not OpenSubKey(" + subKey + ").");
                return;
            }
            
            m_log.Log("About to GetAccessControl for registry...");
            RegistrySecurity regSec = regKey.GetAccessControl();
            m_log.Log("About to place ACL in canonical form...");
            // Same ordering requirement as in SetFilePermissions: AddAccessRule needs a canonical
            // ACL.
            CanonicalizeDacl(regSec);

            m_log.Log("About to create new RegistryAccessRule...");
            RegistryAccessRule regRule = new RegistryAccessRule(userName,
                                                                JaltetraRegKeyRights,
                                                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                PropagationFlags.None,
                                                                AccessControlType.Allow);
            m_log.Log("About to AddAccessRule for registry...");
            regSec.AddAccessRule(regRule);
            m_log.Log("About to SetAccessControl for registry...");
            regKey.SetAccessControl(regSec);
            m_log.Log("Finished SetAccessControl for registry.");
        }
        catch (SecurityException ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "Invalid permissions to access key: " + regKeyPath,
                                            ex);
        }
        catch (ObjectDisposedException ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "The registry key is closed with path: " + regKeyPath,
                                            ex);
        }
        catch (Exception ex)
        {
            // Anything not caught above, including UnauthorizedAccessException from opening the
            // key, is reported as UnhandledException.
            throw new ActionFailedException(ActionFailedException.Reason.UnhandledException,
                                            "Error in SetRegPermissions(), key = " + regKeyPath,
                                            ex);
        }        
        finally
        {
            // Runs on every exit, including the early return and the rethrows, so an opened key is
            // always closed.
            if(regKey != null)
                regKey.Close();
        }
    }

    /// <summary>
    /// Removes every "RUNASADMIN" occurrence from the current user's compatibility entry for
    /// wintrv.exe, e.g. "RUNASADMIN WINXPSP3" becomes " WINXPSP3"; if the key is absent nothing
    /// happens.
    /// </summary>
    public void RemoveWintrvRunAsAdministrator()
    {
        try
        {
            // The value name is the path from GetWintrvPath with "wintrv.exe" appended.
            string WintrvPath = Path.Combine(WindowsUtils.GetWintrvPath(), "wintrv.exe");

            // The using disposes the key after the write, and a null key is allowed, so the null
            // check below decides whether anything is done.
            using (RegistryKey AppCompatKey = Registry.CurrentUser.OpenSubKey(c_AppCompatRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            if (AppCompatKey != null)
            {
                // A missing value defaults to "", so SetValue then creates the value with empty
                // data; non-string data makes the cast throw, which is reported as
                // UnhandledException.
                string CompatOptions = (string)AppCompatKey.GetValue(WintrvPath, "");
                CompatOptions = CompatOptions.Replace("RUNASADMIN", "");
                AppCompatKey.SetValue(WintrvPath, CompatOptions);
            }                        
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "Registry key cannot be written to: " + c_AppCompatRegKey +
                                            "\nThis error can occur if this tool is being not being run as an administrator.",
                                            ex);
        }
        catch (SecurityException ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.Failure,
                                            "Invalid permissions trying to access key: " + c_AppCompatRegKey,
                                            ex);
        }
        catch(Exception ex)
        {
            throw new ActionFailedException(ActionFailedException.Reason.UnhandledException,
                                            "Error in RemoveWintrvRunAsAdministrator(), userName = " + Path.Combine(Environment.UserDomainName, Environment.UserName),
                                            ex);
        }
    }
	
	/// <summary>
	/// A bare file name with no directory part.
	/// </summary>
	public static string LogPath {get { return "blpsp.log"; }}
}
}
