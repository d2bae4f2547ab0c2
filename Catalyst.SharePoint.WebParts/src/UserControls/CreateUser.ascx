<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.CreateUser, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upCreateUser" runat="server">
    <ContentTemplate>
        <table>
            <tr><td colspan="2"><asp:CheckBox ID="chkCreateNewUser" runat="server" Text="Create a new Client account" AutoPostBack="true" OnCheckedChanged="chkCreateNewUser_CheckedChanged" /></td></tr>
            <tr id="rowAddUser" runat="server">
                <td><asp:RadioButton ID="rdoConsultants" runat="server" Text="Consultants" GroupName="UserType" Checked="true" AutoPostBack="true" OnCheckedChanged="rdoConsultants_CheckedChanged" /></td>
                <td><asp:RadioButton ID="rdoClients" runat="server" Text="Clients" GroupName="UserType" AutoPostBack="true" OnCheckedChanged="rdoClients_CheckedChanged" /></td>
            </tr>
            <tr id="rowConsultants" runat="server"><td>Consultant</td><td><asp:DropDownList ID="ddlConsultants" runat="server" /></td></tr>
            <tr id="rowClients" runat="server" visible="false"><td>Client</td><td><asp:DropDownList ID="ddlClients" runat="server" /></td></tr>
            <tr id="rowResetPassword" runat="server" visible="false">
                <td>Secret Answer</td>
                <td><asp:TextBox ID="txtSecretQuestionReset" runat="server" />
                    <asp:Button ID="btnResetPassword" runat="server" Text="Reset Password" OnClick="btnResetPassword_Click" />
                    <asp:Label ID="lblNewPassword" runat="server" /></td>
            </tr>
            <tr id="rowNewUser" runat="server" visible="false">
                <td colspan="2">
                    <table>
                        <tr><td>User Name</td><td><asp:TextBox ID="txtUserName" runat="server" /></td></tr>
                        <tr><td>Password</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
                        <tr><td>Confirm Password</td><td><asp:TextBox ID="txtConfirmPassword" runat="server" TextMode="Password" /></td></tr>
                        <tr><td>E-mail</td><td><asp:TextBox ID="txtEmail" runat="server" /></td></tr>
                        <tr><td>Secret Question</td><td><asp:TextBox ID="txtSecretQuestion" runat="server" /></td></tr>
                        <tr><td>Secret Answer</td><td><asp:TextBox ID="txtSecretAnswer" runat="server" /></td></tr>
                    </table>
                </td>
            </tr>
            <tr><td>Client Site</td><td><asp:DropDownList ID="ddlSites" runat="server" /><asp:Label ID="lblSites" runat="server" /></td></tr>
            <tr><td>Permissions</td><td><asp:DropDownList ID="ddlPermissions" runat="server" /></td></tr>
        </table>
        <asp:Button ID="btnCreateUser" runat="server" Text="Update User" OnClick="btnCreateUser_Click" />
        <asp:Literal ID="litError" runat="server" />
    </ContentTemplate>
</asp:UpdatePanel>
