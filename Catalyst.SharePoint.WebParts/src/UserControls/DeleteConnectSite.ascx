<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.DeleteConnectSite, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upDeleteConnectSite" runat="server">
    <ContentTemplate>
        Site <asp:DropDownList ID="ddlDeleteSites" runat="server" />
        <asp:Button ID="btnDeleteSite" runat="server" Text="Delete Site" OnClick="btnDeleteSite_Click" />
        <asp:Literal ID="litError" runat="server" />
    </ContentTemplate>
</asp:UpdatePanel>
