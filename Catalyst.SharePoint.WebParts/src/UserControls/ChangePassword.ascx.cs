/*
 * Hosts the password-change form; once the user continues past the confirmation, the page is
 * reloaded by redirecting to its own path without the query string.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.Security;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    /// <summary>
    /// Change password user control.
    /// </summary>
    public partial class ChangePassword : System.Web.UI.UserControl
    {
        protected void OnContinueButtonClick_Click(object sender, EventArgs e)
        {
            Response.Redirect(Request.Url.AbsolutePath);
        }
    }
}
