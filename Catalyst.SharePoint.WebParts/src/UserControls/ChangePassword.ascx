<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.ChangePassword, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upChangePassword" runat="server">
    <ContentTemplate>
        <asp:ChangePassword ID="cpChangePassword" runat="server" OnContinueButtonClick="OnContinueButtonClick_Click" />
    </ContentTemplate>
</asp:UpdatePanel>
