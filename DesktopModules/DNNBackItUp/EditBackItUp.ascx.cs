/*
 * Edit form for the backup settings. On first load it fills the inputs from getConfig; Update
 * writes them back through setConfig in the same positional order and returns to the tab, while
 * Cancel returns without saving.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.Security;
// Required for Profile Object
using System.Web.Profile;
// Required for User Controls and Modules
using DotNetNuke;
using DotNetNuke.Common;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Security;

public partial class DesktopModules_DNNBackItUp_EditBackItUp : PortalModuleBase
{
    protected new DefaultProfile Profile
    {
        get
        {
            return (DefaultProfile)Context.Profile;
        }
    }
    protected new HttpApplication ApplicationInstance
    {
        get
        {
            return Context.ApplicationInstance;
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!Page.IsPostBack)
        {
            //get values
            string[] mydata = BackItUp.BackItUp.getConfig();
            string archiveFileName = mydata[0].ToString();
            string databaseName = mydata[1].ToString();
            string passwordBool = mydata[2].ToString();
            string filePassword = mydata[3].ToString();
            string compressionLevel = mydata[4].ToString();
            string lastBackUpDate = mydata[5].ToString();
            string destinationPath = mydata[6].ToString();


            txtDestPath.Text = destinationPath;
            txtArchiveName.Text = archiveFileName;
            txtDBName.Text = databaseName;
            txtPassword.Text = filePassword;
            // The stored level is selected only if it matches one of the drop-down's item values.
            ddCompression.SelectedValue = compressionLevel;
            bool passProtect;
            // TryParse leaves passProtect false for an empty or unrecognised value, so the box
            // starts unchecked unless the stored flag reads True, in any letter case.
            bool.TryParse(passwordBool, out passProtect);
            chbPassProtect.Checked = passProtect;

        }
    }

    protected void lnkCancel_Click(object sender, EventArgs e)
    {
        Response.Redirect(DotNetNuke.Common.Globals.NavigateURL(PortalSettings.ActiveTab.TabID, ""));
    }

    protected void lnkUpdate_Click(object sender, EventArgs e)
    {
        //instantiates method to set the Modulesettings 
        BackItUp.BackItUp bi = new BackItUp.BackItUp();
        // Checked.ToString stores "True" or "False", the form the console page prints. The last
        // backup date at position 5 is read again and passed through unchanged, so saving the form
        // does not alter it.
        bi.setConfig(txtArchiveName.Text, txtDBName.Text, chbPassProtect.Checked.ToString(), txtPassword.Text, ddCompression.SelectedValue, BackItUp.BackItUp.getConfig().GetValue(5).ToString(), txtDestPath.Text);
        Response.Redirect(DotNetNuke.Common.Globals.NavigateURL(PortalSettings.ActiveTab.TabID, ""));
    }
}
