<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.RemoveUser, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upRemoveUser" runat="server">
    <ContentTemplate>
        <table>
            <tr>
                <td><asp:RadioButton ID="rdoConsultants" runat="server" Text="Consultants" GroupName="UserType" Checked="true" AutoPostBack="true" OnCheckedChanged="rdoConsultants_CheckedChanged" /></td>
                <td><asp:RadioButton ID="rdoClients" runat="server" Text="Clients" GroupName="UserType" AutoPostBack="true" OnCheckedChanged="rdoClients_CheckedChanged" /></td>
            </tr>
            <tr id="rowConsultants" runat="server">
                <td>Consultant</td>
                <td><asp:DropDownList ID="ddlConsultants" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlConsultants_SelectedIndexChanged" /></td>
            </tr>
            <tr id="rowClients" runat="server" visible="false">
                <td>Client</td>
                <td><asp:DropDownList ID="ddlClients" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlClients_SelectedIndexChanged" /></td>
            </tr>
            <tr><td>Groups</td><td><asp:CheckBoxList ID="cblGroups" runat="server" /></td></tr>
            <tr>
                <td><asp:Button ID="btnRemoveFromGroups" runat="server" Text="Remove From Groups" OnClick="btnRemoveFromGroups_Click" /></td>
                <td><asp:Button ID="btnDeleteUser" runat="server" Text="Delete User" OnClick="btnDeleteUser_Click" /></td>
            </tr>
        </table>
        <asp:Label ID="litError" runat="server" />
    </ContentTemplate>
</asp:UpdatePanel>
