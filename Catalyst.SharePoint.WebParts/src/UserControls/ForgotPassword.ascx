<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.ForgotPassword, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upForgotPassword" runat="server">
    <ContentTemplate>
        <asp:PasswordRecovery ID="prForgotPassword" runat="server">
            <MailDefinition From="webadmin@portal.example" Subject="Catalyst Connect - Password" BodyFileName="~/ForgotPasswordBody.txt" IsBodyHtml="true" />
        </asp:PasswordRecovery>
    </ContentTemplate>
</asp:UpdatePanel>
