<%@ Page Language="C#" AutoEventWireup="true" Inherits="Catalyst.SharePoint.WebParts.TestHarness, Catalyst.SharePoint.WebParts" %>
<script runat="server">
    // The user control that ?Control= names, as a SharePoint page would hold it as a web part. It
    // stays on the page when a control comes back to it with other query strings.
    static readonly string[] UserControls = { "ChangePassword", "CreateConnectSite", "CreateUser", "CreateUsers", "DeleteConnectSite", "ManageProjects", "RemoveUser", "ResetPassword" };

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        string name = Request.QueryString["Control"];
        if (name != null)
            Response.Cookies.Add(new HttpCookie("Control", name));
        else if (Request.Cookies["Control"] != null)
            name = Request.Cookies["Control"].Value;
        if (Array.IndexOf(UserControls, name) != -1)
        {
            Control control = LoadControl("UserControls/" + name + ".ascx");
            control.ID = name;
            phControl.Controls.Add(control);
        }
    }
</script>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>User Controls Test Harness</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="smAJAX" runat="server" />
        <asp:PlaceHolder ID="phControl" runat="server" />
    </form>
</body>
</html>
