<%@ Control Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserControls.CreateUsers, Catalyst.SharePoint.WebParts" %>
<asp:UpdatePanel ID="upCreateUser" runat="server">
    <ContentTemplate>
        <asp:CreateUserWizard ID="cuwUser" runat="server" OnCreatedUser="OnCreatedUser_Click" OnContinueButtonClick="OnContinueButtonClick_Click">
            <WizardSteps>
                <asp:CreateUserWizardStep ID="CreateUserWizardStep1" runat="server" />
                <asp:CompleteWizardStep ID="CompleteWizardStep1" runat="server" />
            </WizardSteps>
        </asp:CreateUserWizard>
    </ContentTemplate>
</asp:UpdatePanel>
