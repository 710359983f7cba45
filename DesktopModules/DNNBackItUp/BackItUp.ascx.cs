/*
 * Shows the backup settings from BackItUp.BackItUp.getConfig as an HTML summary, runs a backup on
 * request and then offers a link to the resulting zip archive. getConfig returns a string array
 * read by position: 0 archive name, 1 database name, 2 password flag, 3 password, 4 compression
 * level, 5 last backup date, 6 destination path. Page_Load builds the summary only on the first
 * GET. The execute button swaps the summary for a download link and a return button, and the
 * return button redirects to the tab to bring the summary back.
 */
using System;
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

public partial class DesktopModules_DNNBackItUp_BackItUp : PortalModuleBase, IActionable
{
    /// <summary>
    /// Hides the base Profile with one typed as DefaultProfile; the cast fails if the request's
    /// profile is of another type.
    /// </summary>
    protected new DefaultProfile Profile
    {
        get
        {
            return (DefaultProfile)Context.Profile;
        }
    }
    /// <summary>
    /// Hides the base member to expose the current request's application object.
    /// </summary>
    protected new HttpApplication ApplicationInstance
    {
        get
        {
            return Context.ApplicationInstance;
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        //get defined config parametets and print them on the interface
        try
        {
            if (!Page.IsPostBack)
            {
                //set Archive file name w DateStamp
                DateTime theDate = DateTime.Now;
                // Month and day are not zero-padded, so month 3 and day 5 add "35" after the year;
                // this suffix forms the default archive name.
                string fileSuffix = theDate.Year + theDate.Month.ToString() + theDate.Day.ToString();
                //end Archive filename w DateStamp

                //get defined preferences
                string[] mydata = BackItUp.BackItUp.getConfig();

                string archiveFileName = mydata[0].ToString();
                string databaseName = mydata[1].ToString();
                string passwordBool = mydata[2].ToString();
                string filePassword = mydata[3].ToString();
                string compressionLevel = mydata[4].ToString();
                string lastBackUpDate = mydata[5].ToString();
                string destinationPath = mydata[6].ToString();

                //set the GUI page
                ltlMessage.Text = "&nbsp;&nbsp;&nbsp; <b>DNNBackItUp Console</b>";
                ltlMessage.Text += "<br />";
                ltlMessage.Text += "<br />";

                // Each empty setting is shown with a default value; for the destination path and
                // archive name these are the same defaults btnExecuteBackup_Click uses when it
                // builds the download link.
                if (destinationPath == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Destination Path:  </b>Portals\\0";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Destination Path:  </b>" + destinationPath;
                }
                ltlMessage.Text += "<br />";
                if (databaseName == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Database Restore File Name:  </b>DatabaseBackup.bak";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Database Restore File Name:  </b>" + databaseName + ".bak";
                }
                ltlMessage.Text += "<br />";
                if (archiveFileName == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Archive File Name:  </b>DNNBACKUP_" + fileSuffix + ".zip";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>BackUp Archive File Name:  </b>" + archiveFileName + ".zip";
                }
                ltlMessage.Text += "<br />";
                if (compressionLevel == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Compression Level:  </b>9 (default)";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Compression Level:  </b>" + compressionLevel;
                }
                ltlMessage.Text += "<br />";
                // Protection is reported as enabled only when both the flag and a password are
                // set; with a flag of "True" but no stored password, the line reads False.
                if (passwordBool == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Password Protection Enabled:  </b>False (default)";
                }
                else if (filePassword == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Password Protection Enabled:  </b>False";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Password Protection Enabled:  </b>" + passwordBool;
                }

                ltlMessage.Text += "<br />";
                if (filePassword == "")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Password:  </b> No Password Set (default)";
                }
                else
                {
                    // The password itself is never written to the page; it is masked with one
                    // asterisk per character, so a six-character password shows as six asterisks.
                    System.Text.StringBuilder passChar = new System.Text.StringBuilder(filePassword.Length);
                    foreach (var c in filePassword)
                    {
                        passChar.Append("*");
                    }
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Archive Password:  </b>" + passChar.ToString();
                }

                ltlMessage.Text += "<br />";
                // Only a value of exactly one space counts as no backup information; an empty
                // string is printed as it is, which leaves the label blank.
                if (lastBackUpDate == " ")
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Last Backup Date:  </b>No Backup Information Available";
                }
                else
                {
                    ltlMessage.Text += "&nbsp;&nbsp;&nbsp; <b>Last Backup Date:  </b>" + lastBackUpDate;
                }
            }
        }
        catch (Exception exc) //Module failed to load
        {
            // Any failure while reading or rendering the settings is written to the page in full,
            // stack trace included, and is also logged through the DotNetNuke exception service.
            ltlProcessMessage.Text = exc.ToString();
            Exceptions.LogException(exc);
        }
    }


    /// <summary>
    /// Builds the archive's URL from the same settings and defaults as the summary, runs the backup
    /// synchronously, then hides the summary and shows the download link and return button; if
    /// executeBackup throws, none of these control changes happen.
    /// </summary>
    protected void btnExecuteBackup_Click(object sender, EventArgs e)
    {
        //get archive/destination path name
        string[] mydata = BackItUp.BackItUp.getConfig();
        string archiveFileName = mydata[0].ToString();
        string destinationPath = mydata[6].ToString();
        if (archiveFileName == "")
            archiveFileName = "DNNBACKUP_" + DateTime.Now.Year + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString();
        if (destinationPath == "")
            destinationPath = "Portals\\0";
        // Turns the stored backslash path into an app-relative URL; for example, the default
        // Portals\0 with an archive name of site becomes ~/Portals/0/site.zip.
        destinationPath = destinationPath.Replace("\\", "/");
        destinationPath = "~/" + destinationPath;
        destinationPath = destinationPath + "/";
        destinationPath = destinationPath + archiveFileName + ".zip";

        ltlProcessMessage.Visible = true;
        BackItUp.BackItUp bi = new BackItUp.BackItUp();
        bi.executeBackup();
        btnExecuteBackup.Visible = false;
        ltlMessage.Visible = false;
        hypDownload.NavigateUrl = destinationPath;
        hypDownload.Visible = true;
        btnReturn.Visible = true;
    }

    #region Optional Interfaces

    /// <summary>
    /// Adds a single Edit entry to the module menu, shown only to users with edit rights, that
    /// opens the control registered under the Edit key.
    /// </summary>
    public ModuleActionCollection ModuleActions
    {
        get
        {
            ModuleActionCollection Actions = new ModuleActionCollection();
            Actions.Add(GetNextActionID(), "Edit", "", "", "", EditUrl("Edit"), false, SecurityAccessLevel.Edit, true, false);
            return Actions;
        }
    }

    #endregion

    /// <summary>
    /// The visibility resets are followed by a redirect to the same tab, which starts a fresh GET
    /// so Page_Load rebuilds the summary from the current settings.
    /// </summary>
    protected void btnReturn_Click(object sender, EventArgs e)
    {
        btnExecuteBackup.Visible = true;
        ltlMessage.Visible = true;
        ltlProcessMessage.Visible = false;
        hypDownload.Visible = false;
        btnReturn.Visible = false;
        Response.Redirect(DotNetNuke.Common.Globals.NavigateURL(PortalSettings.ActiveTab.TabID, ""));
    }


}
