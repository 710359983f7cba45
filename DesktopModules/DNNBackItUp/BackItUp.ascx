<%@ Control Language="C#" AutoEventWireup="true" Inherits="DesktopModules_DNNBackItUp_BackItUp" %>
<asp:Literal ID="ltlMessage" runat="server" />
<br /><br />
&nbsp;&nbsp;&nbsp; <asp:Button ID="btnExecuteBackup" runat="server" Text="Execute Backup" OnClick="btnExecuteBackup_Click" />
<asp:Button ID="btnReturn" runat="server" Text="Return" OnClick="btnReturn_Click" Visible="false" />
<asp:Literal ID="ltlProcessMessage" runat="server" />
<asp:HyperLink ID="hypDownload" runat="server" Text="Download Backup Archive" Visible="false" />
