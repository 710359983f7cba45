<%@ Page Language="C#" %>
<%-- The example site's run-now page for the schedule item: the host's scheduler, run once. --%>
<%@ Import Namespace="DotNetNuke.Services.Scheduling" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        ScheduleHistoryItem item = new ScheduleHistoryItem();
        SchedulerClient client = (SchedulerClient)Activator.CreateInstance(Type.GetType(ConfigurationManager.AppSettings["Schedule"], true), item);
        client.DoWork();
        Succeeded.Text = item.Succeeded.ToString();
        Notes.Text = item.LogNotes;
    }
</script>
<html>
<head><title>Run schedule</title></head>
<body>
    <p>Succeeded: <asp:Label ID="Succeeded" runat="server" /></p>
    <pre><asp:Literal ID="Notes" runat="server" Mode="Encode" /></pre>
</body>
</html>
