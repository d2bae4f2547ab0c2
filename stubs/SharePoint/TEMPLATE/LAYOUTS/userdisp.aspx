<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint's user information page (TEMPLATE\LAYOUTS\userdisp.aspx): the site user of the query string's ID. --%>
<script runat="server">
    SPListItem UserItem
    {
        get { return SPContext.Current.Web.SiteUserInfoList.GetItemById(Convert.ToInt32(Request.QueryString["ID"])); }
    }
</script>
<html>
<head><title>User Information</title></head>
<body>
<table>
<tr><td>Account</td><td><%= HttpUtility.HtmlEncode(UserItem["Account"]) %></td></tr>
<tr><td>Name</td><td><%= HttpUtility.HtmlEncode(UserItem["Title"]) %></td></tr>
<tr><td>E-Mail</td><td><%= HttpUtility.HtmlEncode(UserItem["EMail"]) %></td></tr>
</table>
</body>
</html>
