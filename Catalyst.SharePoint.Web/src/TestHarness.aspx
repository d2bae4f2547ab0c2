<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.Web.TestHarness, Catalyst.SharePoint.Web" %>
<%@ Register TagPrefix="catalyst" Namespace="Catalyst.SharePoint.Controls" Assembly="Catalyst.SharePoint.Controls" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Picture Control Test Harness</title>
</head>
<body>
    <form id="frmTestHarness" runat="server">
        <asp:ScriptManager ID="smAJAX" runat="server">
            <%-- The controls' base script, which each control's own script builds on. --%>
            <Scripts>
                <asp:ScriptReference Assembly="Catalyst.SharePoint.Controls" Name="Catalyst.SharePoint.Controls.BaseControl.js" />
            </Scripts>
        </asp:ScriptManager>
        <catalyst:PictureControl ID="pcTest" runat="server" Name="Picture" DisplayName="Picture" ServiceURL="PictureControl.asmx" />
    </form>
</body>
</html>
