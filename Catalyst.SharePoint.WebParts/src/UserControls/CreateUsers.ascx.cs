/*
 * When the create-user wizard fires its event, this handler adds the new account to the root web's
 * Everyone and Clients groups. The continue handler reloads the page without its query string.
 */
using System;
using System.Net.Mail;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls {
    public partial class CreateUsers : System.Web.UI.UserControl {
        protected void OnCreatedUser_Click(object sender, System.EventArgs e) {

            using (SPWeb rootWeb = SharePointHelpers.GetRootWeb()) {
                // The login name is built with a fixed "HybridProvider:" prefix, and the same name
                // is added to both groups.
                rootWeb.SiteGroups["Everyone"].AddUser(string.Format("HybridProvider:{0}", cuwUser.UserName), 
                    cuwUser.Email, cuwUser.UserName, string.Format("Added via Create Users: {0}", DateTime.Now));
                rootWeb.SiteGroups["Clients"].AddUser(string.Format("HybridProvider:{0}", cuwUser.UserName),
                    cuwUser.Email, cuwUser.UserName, string.Format("Added via Create Users: {0}", DateTime.Now));
                rootWeb.Update();
            }
        }

        protected void OnContinueButtonClick_Click(object sender, EventArgs e) {
            // Redirecting to the path alone starts the wizard afresh.
            Response.Redirect(Request.Url.AbsolutePath);
        }
    }
}
