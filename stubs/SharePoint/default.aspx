<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stand-in for a SharePoint site's home page: the web, its sub-sites and the signed-in user. --%>
<html>
<head><title><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></title></head>
<body>
<h1><%= HttpUtility.HtmlEncode(SPContext.Current.Web.Title) %></h1>
<p>Signed in as <a href="/_layouts/userdisp.aspx?ID=<%= SPContext.Current.Web.CurrentUser.ID %>&amp;Source=/"><%= HttpUtility.HtmlEncode(SPContext.Current.Web.CurrentUser.LoginName) %></a></p>
<ul>
<% foreach (SPWeb web in SPContext.Current.Web.Webs) { %>
<li><%= HttpUtility.HtmlEncode(web.Title) %> (<%= HttpUtility.HtmlEncode(web.ServerRelativeUrl) %>)</li>
<% } %>
</ul>
</body>
</html>
