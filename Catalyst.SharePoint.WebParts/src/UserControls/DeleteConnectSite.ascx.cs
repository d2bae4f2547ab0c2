/*
 * Lets an administrator pick a subsite and delete it, together with every subsite beneath it and
 * the site groups named after each deleted site. On first load the drop-down is filled by walking
 * every web recursively, skipping root webs and names in the SiteNamesToIgnore setting, and each
 * item's value is the web's ID. The delete handler runs the same recursive walk in delete mode,
 * then removes the selected site's groups and the site itself. It then redirects back with a
 * DeleteText query value that Page_Load shows as a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using System.Configuration;
using System.ServiceModel;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class DeleteConnectSite : System.Web.UI.UserControl
    {
        /// <summary>
        /// Handles the Page's Load event.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Lists are built only on the first request; rebuilding on postback would clear the
            // drop-down before the click handler reads its selection.
            if (!Page.IsPostBack)
            {
                GetAllSites();
                // Set by the redirect at the end of btnDeleteSite_Click, and encoded before
                // display because it comes from the query string.
                if (Request.QueryString["DeleteText"] != null)
                    litError.Text = SharePointHelpers.SetText(HttpUtility.HtmlEncode(Request.QueryString["DeleteText"]), SharePointHelpers.CaptionType.Information);
            }
        }

        /// <summary>
        /// Handles the Click event of the btnDeleteSite control.
        /// </summary>
        protected void btnDeleteSite_Click(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            if (string.IsNullOrEmpty(ddlDeleteSites.SelectedValue))
            {
                litError.Text = SharePointHelpers.SetText("Please select a Site to Delete.", SharePointHelpers.CaptionType.Warning);
                return;
            }
            Guid siteID = new Guid(ddlDeleteSites.SelectedValue);
            using (SPWeb web = SharePointHelpers.GetWeb(siteID))
            {
                // The walk deletes children before their parent at every level, so the selected
                // site has no subsites left when it is deleted on the next lines.
                GetAllSitesRecursive(siteID, true);
                RemoveGroups(web.Title, web.SiteGroups);
                web.Delete();
            }

            // Drops any existing query string so repeated deletions don't pile up parameters, e.g.
            // page.aspx?DeleteText=x becomes page.aspx.
            string path = Request.Url.ToString();
            if (path.Contains("?"))
                path = path.Substring(0, path.IndexOf("?"));
            Response.Redirect(path + "?DeleteText=" + HttpUtility.UrlEncode("The site(s) have successfully been deleted."));
        }

        /// <summary>
        /// Removes all groups from a site.
        /// </summary>
        /// <param name="webName">Title of the site</param>
        /// <param name="groups">Site groups.</param>
        private void RemoveGroups(string webName, SPGroupCollection groups)
        {
            // GroupNamesToIgnore is a semicolon-separated list and must be present; empty entries
            // are dropped, so a;;b; yields a and b.
            List<string> ignoreGroup = new List<string>(ConfigurationManager.AppSettings["GroupNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            List<int> deleteIDs = new List<int>();

            // IDs are collected first and removed afterwards, since removing from the collection
            // while enumerating it would break the foreach.
            foreach (SPGroup group in groups)
            {
                // Only groups named after the site plus an underscore are removed, e.g. title
                // Alpha removes Alpha_Members but not AlphaTeam or an ignored name.
                if (!ignoreGroup.Contains(group.Name) &&
                    group.Name.StartsWith(webName + "_"))
                    deleteIDs.Add(group.ID);
            }
            deleteIDs.ForEach(id => { groups.RemoveByID(id); });
        }

        /// <summary>
        /// Gets all sites.
        /// </summary>
        private void GetAllSites()
        {
            ddlDeleteSites.Items.Clear();
            try
            {
                // Each web is first passed through the recursive walk so its subsites are listed,
                // and then listed itself unless it is a root web or an ignored name.
                SPWebCollection webs = SharePointHelpers.GetAllWebs();
                for (int i = 0; i < webs.Count; i++)
                {
                    using (SPWeb web = webs[i])
                    {
                        GetAllSitesRecursive(web.ID, false);
                        List<string> ignoreSites = new List<string>(ConfigurationManager.AppSettings["SiteNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        if (!web.IsRootWeb &&
                            !ignoreSites.Contains(web.Name))
                        {
                            ListItem item = new ListItem(web.Title, web.ID.ToString());
                            if (!ddlDeleteSites.Items.Contains(item))
                                ddlDeleteSites.Items.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure keeps the items added so far and shows the exception text.
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Warning);
            }
        }

        /// <summary>
        /// Gets all sites.
        /// </summary>
        /// <param name="webID">The web ID.</param>
        /// <param name="deleteSite">if set to <c>true</c> [delete site].</param>
        private void GetAllSitesRecursive(Guid webID, bool deleteSite)
        {
            // Recursion is depth-first: each subsite's own children are handled before that
            // subsite is listed or deleted, and every SPWeb opened is disposed by its using block.
            using (SPWeb web = SharePointHelpers.GetWeb(webID))
            {
                for (int i = 0; i < web.Webs.Count; i++)
                {
                    using (SPWeb subWeb = web.Webs[i])
                    {
                        GetAllSitesRecursive(subWeb.ID, deleteSite);
                        List<string> ignoreSites = new List<string>(ConfigurationManager.AppSettings["SiteNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        if (!subWeb.IsRootWeb &&
                            !ignoreSites.Contains(subWeb.Name))
                        {
                            // Root and ignored webs are never listed or deleted here, but their
                            // descendants still are, because the recursive call above runs before
                            // this check.
                            if (deleteSite)
                            {
                                RemoveGroups(subWeb.Title, subWeb.SiteGroups);
                                subWeb.Delete();
                            }
                            else
                            {
                                ListItem item = new ListItem(subWeb.Title, subWeb.ID.ToString());
                                if (!ddlDeleteSites.Items.Contains(item))
                                    ddlDeleteSites.Items.Add(item);
                            }
                        }
                    }
                }
            }
        }
   }
}
