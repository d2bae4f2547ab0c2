<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.Web.PictureResizer, Catalyst.SharePoint.Web" %>
<html xmlns="http://www.w3.org/1999/xhtml">
<body>
    <form id="frmPictureResizer" runat="server">
    </form>
</body>
</html>
