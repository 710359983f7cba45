<%@ Page Language="C#" %>
<%-- The example site's host page: the module control of the key ctl (the view when none) on tab tabid, with the
     portal settings, and the actions of an IActionable control as links. --%>
<%@ Import Namespace="DotNetNuke.Entities.Modules" %>
<%@ Import Namespace="DotNetNuke.Entities.Modules.Actions" %>
<script runat="server">
    protected void Page_Init(object sender, EventArgs e)
    {
        PortalModuleBase module = (PortalModuleBase)LoadControl(ConfigurationManager.AppSettings[Request.QueryString["ctl"] ?? "View"]);
        module.ID = "Module";
        module.PortalSettings = new DotNetNuke.Entities.Portals.PortalSettings { ActiveTab = new DotNetNuke.Entities.Tabs.TabInfo { TabID = int.Parse(Request.QueryString["tabid"] ?? "1") } };
        ModulePlace.Controls.Add(module);
        if (module is IActionable)
            foreach (ModuleAction action in ((IActionable)module).ModuleActions)
                if (action.Visible)
                    Actions.Controls.Add(new HyperLink { Text = action.Title, NavigateUrl = action.Url });
    }
</script>
<html>
<head><title>Example site</title></head>
<body>
    <form id="Form" runat="server">
        <div><asp:PlaceHolder ID="Actions" runat="server" /></div>
        <asp:PlaceHolder ID="ModulePlace" runat="server" />
    </form>
</body>
</html>
