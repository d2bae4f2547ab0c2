<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.CreateConnectSite, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upCreateConnectSite" runat="server">
    <ContentTemplate>
        <table>
            <tr><td>Client Name</td><td><asp:TextBox ID="txtClientName" runat="server" /></td></tr>
            <tr>
                <td>Consultant</td>
                <td><asp:DropDownList ID="ddlConsultants" runat="server" /> <asp:DropDownList ID="ddlConsultantPermissions" runat="server" />
                    <asp:LinkButton ID="lnkAddConsultant" runat="server" Text="Add" OnClick="lnkAddConsultant_Click" /></td>
            </tr>
            <tr>
                <td>Client</td>
                <td><asp:DropDownList ID="ddlClients" runat="server" /> <asp:DropDownList ID="ddlClientPermissions" runat="server" />
                    <asp:LinkButton ID="lnkAddClient" runat="server" Text="Add" OnClick="lnkAddClient_Click" /></td>
            </tr>
            <tr>
                <td>Client Site Users</td>
                <td><asp:CheckBoxList ID="cblClientUsers" runat="server" />
                    <asp:LinkButton ID="lnkClientRemoveSelectedUsers" runat="server" Text="Remove Selected" OnClick="lnkClientRemoveSelectedUsers_Click" />
                    <asp:LinkButton ID="lnkClientClearUsers" runat="server" Text="Clear" OnClick="lnkClientClearUsers_Click" /></td>
            </tr>
            <tr><td colspan="2"><asp:CheckBox ID="chkProject" runat="server" Text="Create a Project Site" AutoPostBack="true" OnCheckedChanged="chkProject_CheckedChanged" /></td></tr>
        </table>
        <table id="tblProjects" runat="server" visible="false">
            <tr><td>Project Name</td><td><asp:TextBox ID="txtProjectName" runat="server" /></td></tr>
            <tr><td colspan="2"><asp:CheckBox ID="chkInheritPermissions" runat="server" Text="Inherit the Client Site's users" AutoPostBack="true" OnCheckedChanged="chkInheritPermissions_CheckedChanged" /></td></tr>
        </table>
        <table id="tblPermissions" runat="server">
            <tr>
                <td>Project User</td>
                <td><asp:DropDownList ID="ddlProjectUsers" runat="server" /> <asp:DropDownList ID="ddlProjectPermissions" runat="server" />
                    <asp:LinkButton ID="lnkAddProjectUser" runat="server" Text="Add" OnClick="lnkAddProjectUser_Click" /></td>
            </tr>
            <tr>
                <td>Project Site Users</td>
                <td><asp:CheckBoxList ID="cblProjectUsers" runat="server" />
                    <asp:LinkButton ID="lnkRemoveSelectedUsersProject" runat="server" Text="Remove Selected" OnClick="lnkRemoveSelectedUsersProject_Click" />
                    <asp:LinkButton ID="lnkRemoveAllUsersProject" runat="server" Text="Clear" OnClick="lnkRemoveAllUsersProject_Click" /></td>
            </tr>
        </table>
        <asp:Button ID="btnCreateSite" runat="server" Text="Create Site" OnClick="btnCreateSite_Click" />
        <asp:Literal ID="litError" runat="server" />
    </ContentTemplate>
</asp:UpdatePanel>
