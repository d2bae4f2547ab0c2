<%@ WebService Language="C#" Class="Catalyst.SharePoint.Web.PictureControl, Catalyst.SharePoint.Web" %>
