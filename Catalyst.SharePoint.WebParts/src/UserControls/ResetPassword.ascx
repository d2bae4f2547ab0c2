<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.ResetPassword, Catalyst.SharePoint.WebParts" %>
<table>
    <tr><td>User</td><td><asp:DropDownList ID="ddlUsers" runat="server" /></td></tr>
    <tr><td>New Password</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
    <tr><td colspan="2"><asp:CheckBox ID="chkEmail" runat="server" Text="E-mail the new password to the user" /></td></tr>
    <tr><td colspan="2"><asp:Button ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" /></td></tr>
</table>
<asp:Literal ID="litError" runat="server" />
