// Stand-in for the DotNetNuke (DNN) platform, which no registry here serves: only the members that the module
// calls, each doing the host's plain part, so that the module runs in the example site (stubs/Website).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Security;

namespace DotNetNuke.Services.Scheduling
{
    // One run of a scheduled task: its outcome and the notes that the host shows.
    public class ScheduleHistoryItem
    {
        private readonly StringBuilder notes = new StringBuilder();

        public bool Succeeded { get; set; }

        public string LogNotes
        {
            get { return notes.ToString(); }
        }

        public void AddLogNote(string note)
        {
            notes.Append(note);
        }
    }

    // A scheduled task: the host creates it with a ScheduleHistoryItem and calls DoWork.
    public abstract class SchedulerClient
    {
        public ScheduleHistoryItem ScheduleHistoryItem { get; set; }

        public abstract void DoWork();

        // Tells the host that the run failed.
        public void Errored(ref Exception ex)
        {
            ScheduleHistoryItem.Succeeded = false;
        }
    }
}

namespace DotNetNuke.Services.Exceptions
{
    public static class Exceptions
    {
        // The host's log: App_Data/Exceptions.log in the site.
        public static void LogException(Exception ex)
        {
            string folder = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "Exceptions.log"), DateTime.Now + " " + ex + Environment.NewLine);
        }
    }
}

namespace DotNetNuke.Data
{
    public class DataProvider
    {
        private static readonly DataProvider instance = new DataProvider();

        public static DataProvider Instance()
        {
            return instance;
        }

        // The site's database: web.config's SiteSqlServer connection string.
        public string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SiteSqlServer"].ConnectionString; }
        }
    }
}

namespace DotNetNuke.Security
{
    public enum SecurityAccessLevel
    {
        Edit
    }
}

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        public int TabID { get; set; }
    }
}

namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings
    {
        public TabInfo ActiveTab { get; set; }
    }
}

namespace DotNetNuke.Common
{
    public static class Globals
    {
        // The example site's host page showing tab tabID with the control of controlKey (the view when empty).
        public static string NavigateURL(int tabID, string controlKey)
        {
            return "~/Default.aspx?tabid=" + tabID + (controlKey == "" ? "" : "&ctl=" + controlKey);
        }
    }
}

namespace DotNetNuke.Entities.Modules.Actions
{
    public class ModuleAction
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
    }

    public class ModuleActionCollection : List<ModuleAction>
    {
        public ModuleAction Add(int id, string title, string cmdName, string cmdArg, string icon, string url, bool useActionEvent, SecurityAccessLevel secure, bool visible, bool newWindow)
        {
            ModuleAction action = new ModuleAction { Title = title, Url = url, Visible = visible };
            Add(action);
            return action;
        }
    }
}

namespace DotNetNuke.Entities.Modules
{
    // A module control that offers actions; the host shows them beside it.
    public interface IActionable
    {
        ModuleActionCollection ModuleActions { get; }
    }

    // A module control; the host that loads it gives it the portal settings.
    public class PortalModuleBase : UserControl
    {
        private int lastActionID;

        public PortalSettings PortalSettings { get; set; }

        public int GetNextActionID()
        {
            return ++lastActionID;
        }

        public string EditUrl(string controlKey)
        {
            return Globals.NavigateURL(PortalSettings.ActiveTab.TabID, controlKey);
        }
    }
}
