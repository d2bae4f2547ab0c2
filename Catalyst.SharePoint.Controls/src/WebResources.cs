using System.Web.UI;

// The client scripts of the controls, served through ScriptResource.axd.
[assembly: WebResource("Catalyst.SharePoint.Controls.BaseControl.js", "text/javascript")]
[assembly: WebResource("Catalyst.SharePoint.Controls.StringControl.js", "text/javascript")]
[assembly: WebResource("Catalyst.SharePoint.Controls.EmailControl.js", "text/javascript")]
[assembly: WebResource("Catalyst.SharePoint.Controls.PictureControl.js", "text/javascript")]
