<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.UserLogin, Catalyst.SharePoint.WebParts" %>
<%@ Register TagPrefix="catalyst" TagName="ForgotPassword" Src="UserControls/ForgotPassword.ascx" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Sign In</title>
</head>
<body>
    <form id="frmUserLogin" runat="server">
        <asp:ScriptManager ID="smAJAX" runat="server" />
        <asp:Login ID="logLogin" runat="server" TitleText="Sign In" DisplayRememberMe="false" />
        <catalyst:ForgotPassword ID="fpRetreivePassword" runat="server" />
    </form>
</body>
</html>
