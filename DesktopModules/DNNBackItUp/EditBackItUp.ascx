<%@ Control Language="C#" AutoEventWireup="true" Inherits="DesktopModules_DNNBackItUp_EditBackItUp" %>
<table>
    <tr>
        <td><asp:Label ID="Label7" runat="server" AssociatedControlID="txtDestPath" Text="BackUp Destination Path:" /></td>
        <td><asp:TextBox ID="txtDestPath" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="Label2" runat="server" AssociatedControlID="txtDBName" Text="BackUp Database Restore File Name:" /></td>
        <td><asp:TextBox ID="txtDBName" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="Label3" runat="server" AssociatedControlID="txtArchiveName" Text="BackUp Archive File Name:" /></td>
        <td><asp:TextBox ID="txtArchiveName" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="Label4" runat="server" AssociatedControlID="ddCompression" Text="Archive Compression Level:" /></td>
        <td>
            <asp:DropDownList ID="ddCompression" runat="server">
                <asp:ListItem>0</asp:ListItem>
                <asp:ListItem>1</asp:ListItem>
                <asp:ListItem>2</asp:ListItem>
                <asp:ListItem>3</asp:ListItem>
                <asp:ListItem>4</asp:ListItem>
                <asp:ListItem>5</asp:ListItem>
                <asp:ListItem>6</asp:ListItem>
                <asp:ListItem>7</asp:ListItem>
                <asp:ListItem>8</asp:ListItem>
                <asp:ListItem Selected="True">9</asp:ListItem>
            </asp:DropDownList>
        </td>
    </tr>
    <tr>
        <td><asp:Label ID="Label5" runat="server" AssociatedControlID="chbPassProtect" Text="Archive Password Protection Enabled:" /></td>
        <td><asp:CheckBox ID="chbPassProtect" runat="server" /></td>
    </tr>
    <tr>
        <td><asp:Label ID="Label6" runat="server" AssociatedControlID="txtPassword" Text="Archive Password:" /></td>
        <td><asp:TextBox ID="txtPassword" runat="server" /></td>
    </tr>
</table>
<asp:LinkButton ID="lnkUpdate" runat="server" Text="Update" OnClick="lnkUpdate_Click" />
&nbsp;
<asp:LinkButton ID="lnkCancel" runat="server" Text="Cancel" OnClick="lnkCancel_Click" />
