<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.Web.UserInfo, Catalyst.SharePoint.Web" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>User Information</title>
</head>
<body>
    <form id="frmUserInfo" runat="server">
        <asp:ScriptManager ID="smAJAX" runat="server">
            <%-- The controls' base script, which each control's own script builds on. --%>
            <Scripts>
                <asp:ScriptReference Assembly="Catalyst.SharePoint.Controls" Name="Catalyst.SharePoint.Controls.BaseControl.js" />
            </Scripts>
        </asp:ScriptManager>
        <script type="text/javascript">
            var btnEditId = '<%= btnEdit.ClientID %>';
            var btnSaveId = '<%= btnSave.ClientID %>';
            var btnCancelId = '<%= btnCancel.ClientID %>';
            var hfValuesId = '<%= hfValues.ClientID %>';
            var lblErrorId = '<%= lblError.ClientID %>';
        </script>
        <a id="lnkBack" runat="server">Back</a>
        <asp:Table ID="tblProfile" runat="server" />
        <asp:Button ID="btnEdit" runat="server" Text="Edit" />
        <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" style="display:none" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" style="display:none" />
        <asp:HiddenField ID="hfValues" runat="server" />
        <a id="lnkAlerts" runat="server">My Alerts</a>
        <asp:Label ID="lblError" runat="server" />
    </form>
</body>
</html>
