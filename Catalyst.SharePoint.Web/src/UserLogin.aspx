<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.Web.UserLogin, Catalyst.SharePoint.Web" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head id="hdHeader" runat="server">
    <title>Sign In</title>
</head>
<body>
    <form id="frmHybridProviderLogin" runat="server">
        <asp:Login ID="logLogin" runat="server" TitleText="Sign In" DisplayRememberMe="false" />
    </form>
</body>
</html>
