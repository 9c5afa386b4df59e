/*
 * Builds the window by hand, and one button runs both PermissionsApp actions. It first calls
 * SetTalrotroPermissions, which writes its progress into the status list and the bar. Then, only
 * if the user answers Yes to a question, it calls RemoveWintrvRunAsAdministrator. The user name
 * box starts with the name Program passes in, and the Group box tells whether that name is a
 * group.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SetVistaPermissions
{
/// <summary>
/// The main window: the user or group to give rights to, the status list and the progress bar.
/// </summary>
internal class MainForm : Form
{
    private PermissionsApp m_app;
    private Logger m_log;

    internal TextBox txtUserName = new TextBox();
    internal CheckBox chkGroup = new CheckBox();
    internal Button btnSetPermissions = new Button();
    internal ListBox lstStatus = new ListBox();
    internal ProgressBar progressBar = new ProgressBar();

    public MainForm(PermissionsApp app, Logger log, string userName)
    {
        m_app = app;
        m_log = log;

        Text = "Set Vista Permissions";
        ClientSize = new Size(520, 330);
        Label lblUserName = new Label();
        lblUserName.Text = "User or group:";
        lblUserName.SetBounds(12, 15, 90, 20);
        txtUserName.Text = userName;
        txtUserName.SetBounds(105, 12, 215, 23);
        chkGroup.Text = "Group";
        chkGroup.SetBounds(330, 12, 65, 23);
        btnSetPermissions.Text = "Set Permissions";
        btnSetPermissions.SetBounds(400, 10, 108, 27);
        btnSetPermissions.Click += btnSetPermissions_Click;
        lstStatus.SetBounds(12, 48, 496, 235);
        // SetTalrotroPermissions advances the bar by 1 plus NumRegKeys in total.
        progressBar.Maximum = 1 + app.NumRegKeys;
        progressBar.SetBounds(12, 293, 496, 23);
        Controls.AddRange(new Control[] { lblUserName, txtUserName, chkGroup, btnSetPermissions, lstStatus, progressBar });
    }

    private void btnSetPermissions_Click(object sender, EventArgs e)
    {
        // Clears the results of an earlier click so the list and bar show only this run; the
        // colour is reset because a run that fails leaves the bar red.
        lstStatus.Items.Clear();
        progressBar.Value = 0;
        progressBar.ResetForeColor();
        m_app.SetTalrotroPermissions(txtUserName.Text, chkGroup.Checked, lstStatus, progressBar);

        // The question comes whatever SetTalrotroPermissions reported, and any answer other than
        // Yes leaves the compatibility flag as it is.
        if (MessageBox.Show(this, PermissionsApp.c_AskBeforeChangeCompatOptions, Text,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            m_app.RemoveWintrvRunAsAdministrator();
            lstStatus.Items.Add("Success");
        }
        catch (ActionFailedException ex)
        {
            // Only ActionFailedException is caught here; the list shows just *Failed, while the
            // type, reason and message of the exception and each inner exception go to the log.
            lstStatus.Items.Add("*Failed");
            WindowsUtils.LogException(m_log, ex);
        }
    }
}
}
