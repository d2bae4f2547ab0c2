<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.ManageProjects, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upManageProjects" runat="server">
    <ContentTemplate>
        <table>
            <tr><td>Client Site</td><td><asp:DropDownList ID="ddlClients" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClients_SelectedIndexChanged" /></td></tr>
            <tr><td colspan="2"><asp:CheckBox ID="chkCreateNewProject" runat="server" Text="Create a new Project" AutoPostBack="true" OnCheckedChanged="chkCreateNewProject_CheckedChanged" /></td></tr>
            <tr>
                <td>Project</td>
                <td><asp:TextBox ID="txtProjectName" runat="server" Visible="false" />
                    <asp:DropDownList ID="ddlProjects" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlProjects_SelectedIndexChanged" /></td>
            </tr>
            <tr><td colspan="2"><asp:CheckBox ID="chkInherit" runat="server" Text="Inherit the Client Site's users" AutoPostBack="true" OnCheckedChanged="chkInherit_CheckedChanged" /></td></tr>
        </table>
        <table id="tblAddUsers" runat="server">
            <tr>
                <td>User</td>
                <td><asp:DropDownList ID="ddlUsers" runat="server" /> <asp:DropDownList ID="ddlPermissions" runat="server" />
                    <asp:LinkButton ID="lnkAddUser" runat="server" Text="Add" OnClick="lnkAddUser_Click" /></td>
            </tr>
            <tr>
                <td>Project Users</td>
                <td><asp:CheckBoxList ID="cblUsers" runat="server" />
                    <asp:LinkButton ID="lnkRemoveSelectedUsers" runat="server" Text="Remove Selected" OnClick="lnkRemoveSelectedUsers_Click" />
                    <asp:LinkButton ID="lnkClearUsers" runat="server" Text="Clear" OnClick="lnkClearUsers_Click" /></td>
            </tr>
        </table>
        <asp:Button ID="btnUpdateSite" runat="server" Text="Update Site" OnClick="btnUpdateSite_Click" />
        <asp:Literal ID="litError" runat="server" />
    </ContentTemplate>
</asp:UpdatePanel>
