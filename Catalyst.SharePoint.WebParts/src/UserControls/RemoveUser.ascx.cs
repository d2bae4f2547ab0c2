/*
 * Removes a membership user from SharePoint groups or deletes the user outright. Users come from a
 * HybridProvider: internal users fill the consultants list, external users fill the clients list,
 * and site administrators are left out of both. Whichever list the radio buttons make active
 * drives GetGroupsForUser, which fills a checkbox list with that user's groups, each carrying its
 * parent web's ID as value. Removing checked groups uses those IDs to open each web. Deleting is
 * enabled only in client mode and redirects back with a DeleteUserText message shown on the next
 * first load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Configuration;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using System.ServiceModel;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class RemoveUser : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Lists are filled only on the first request so that postbacks keep the selections in
            // the drop-downs and the checkbox list.
            if (!IsPostBack)
            {
                GetAllUsers();
                GetGroupsForUser();
                // Deletion starts disabled and is enabled only when the clients button is chosen,
                // so only external users can be deleted from here.
                btnDeleteUser.Enabled = false;
                if (Request.QueryString["DeleteUserText"] != null)
                    litError.Text = SharePointHelpers.SetText(HttpUtility.HtmlEncode(Request.QueryString["DeleteUserText"]), SharePointHelpers.CaptionType.Information);
            }
        }

        protected void rdoConsultants_CheckedChanged(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            // The two radio buttons are kept exclusive in code, and the matching drop-down row is
            // shown while the other row is hidden.
            if (rdoConsultants.Checked)
                rdoClients.Checked = false;
            rowConsultants.Visible = true;
            rowClients.Visible = false;
            btnDeleteUser.Enabled = false;
            GetGroupsForUser();
        }

        /// <summary>
        /// Changing the selected user rebuilds the group list for that user.
        /// </summary>
        protected void ddlConsultants_SelectedIndexChanged(object sender, EventArgs e)
        {
            GetGroupsForUser();
        }

        protected void ddlClients_SelectedIndexChanged(object sender, EventArgs e)
        {
            GetGroupsForUser();
        }

        protected void rdoClients_CheckedChanged(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            if (rdoClients.Checked)
                rdoConsultants.Checked = false;
            rowConsultants.Visible = false;
            rowClients.Visible = true;
            btnDeleteUser.Enabled = true;
            GetGroupsForUser();
        }

        protected void btnRemoveFromGroups_Click(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            string userName = null;
            try
            {
                // SharePoint login names carry the hybridprovider: prefix, so the display text
                // jsmith becomes hybridprovider:jsmith for matching.
                if (rdoClients.Checked)
                {
                    if (string.IsNullOrEmpty(ddlClients.SelectedValue))
                    {
                        litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Warning);
                        return;
                    }
                    else
                        userName = string.Format("hybridprovider:{0}", ddlClients.SelectedItem.Text);
                }
                else
                {
                    if (string.IsNullOrEmpty(ddlConsultants.SelectedValue))
                    {
                        litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Warning);
                        return;
                    }
                    else
                        userName = string.Format("hybridprovider:{0}", ddlConsultants.SelectedItem.Text);
                }
                using (SPSite site = SharePointHelpers.NewSite())
                {
                    ArrayList removeGroups = new ArrayList();
                    // Each checked item names a group and carries, as its value, the ID of the web
                    // the group was read from in GetGroupsForUser.
                    foreach (ListItem item in cblGroups.Items)
                    {
                        if (!item.Selected) continue;

                        // Webs opened from AllWebs are disposed in the finally block below; the
                        // enclosing site is disposed by its using block.
                        SPWeb spWeb = site.AllWebs[new Guid(item.Value)];
                        try
                        {
                            SPGroup spGroup = spWeb.SiteGroups[item.Text];
                            // The group prefix is everything before the last underscore, e.g.
                            // Alpha_Everyone gives Alpha; a name with no underscore makes
                            // Substring throw, and the outer catch shows the error.
                            string actualGroupName = item.Text.Substring(0, item.Text.LastIndexOf("_"));
                            List<SPUser> removeUsers = new List<SPUser>();
                            // Matching users are gathered first and removed afterwards so the
                            // Users collection isn't changed while it is enumerated; the
                            // comparison ignores case.
                            foreach (SPUser user in spGroup.Users)
                            {
                                if (user.LoginName.ToLower() == userName.ToLower())
                                    removeUsers.Add(user);
                            }
                            foreach (SPUser removeUser in removeUsers)
                                spGroup.RemoveUser(removeUser);
                            spGroup.Update();
                            if (!removeGroups.Contains(item))
                                removeGroups.Add(item);

                            // Leaving a site's Everyone group also takes the user out of each role
                            // group of that site named prefix_RoleName, e.g. Alpha_Contribute for
                            // the Contribute role.
                            if (spGroup.Name.EndsWith("_Everyone"))
                            {
                                foreach (SPRoleDefinition roleDefinition in spWeb.RoleDefinitions)
                                {
                                    // Limited Access is skipped, so no group named prefix_Limited
                                    // Access is looked up; every other role definition of the web
                                    // is expected to have its matching group.
                                    if (roleDefinition.Name == "Limited Access")
                                        continue;

                                    List<SPUser> removeRoleUsers = new List<SPUser>();
                                    foreach (SPUser user in spWeb.SiteGroups[actualGroupName + "_" + roleDefinition.Name].Users)
                                    {
                                        if (user.LoginName.ToLower() == userName.ToLower())
                                            removeRoleUsers.Add(user);
                                    }
                                    foreach (SPUser removeUser in removeRoleUsers)
                                    {
                                        spWeb.SiteGroups[actualGroupName + "_" + roleDefinition.Name].RemoveUser(removeUser);
                                        // Role groups that also appear in the checkbox list are
                                        // queued, even if unchecked, so they are taken off the
                                        // list and reported as well.
                                        foreach (ListItem roleGroupItem in cblGroups.Items)
                                        {
                                            if (roleGroupItem.Text == actualGroupName + "_" + roleDefinition.Name)
                                            {
                                                if (!removeGroups.Contains(roleGroupItem))
                                                    removeGroups.Add(roleGroupItem);
                                            }
                                        }
                                    }
                                    spWeb.SiteGroups[actualGroupName + "_" + roleDefinition.Name].Update();
                                }
                            }
                            spWeb.Update();
                        }
                        finally
                        {
                            if (spWeb != null)
                                spWeb.Dispose();
                        }
                    }
                    // The checkbox list is changed only after the loop over its items has
                    // finished, and each removal appends one information line to the message.
                    foreach (ListItem item in removeGroups)
                    {
                        cblGroups.Items.Remove(item);
                        if (rdoClients.Checked)
                            litError.Text += "<br />" + SharePointHelpers.SetText("Removed " + ddlClients.SelectedItem.Text + "  from " + item.Text, SharePointHelpers.CaptionType.Information) + ".";
                        else
                            litError.Text += "<br />" + SharePointHelpers.SetText("Removed " + ddlConsultants.SelectedItem.Text + "  from " + item.Text, SharePointHelpers.CaptionType.Information) + ".";
                    }
                }
            }
            catch (Exception ex)
            {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Warning);
            }
        }
 
        protected void btnDeleteUser_Click(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            try
            {
                // Deletion always reads the clients list, which matches the button being enabled
                // only in client mode.
                if (string.IsNullOrEmpty(ddlClients.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Warning);
                    return;
                }

                string userName = ddlClients.SelectedItem.Text;
                // A failure removing the SharePoint site user is ignored, so the membership
                // account is still deleted, e.g. when the user was never added to the site.
                using (SPWeb web = SharePointHelpers.GetRootWeb())
                {
                    try
                    {
                        web.SiteUsers.Remove(string.Format("hybridprovider:{0}", userName));
                        web.Update();
                    }
                    catch { }
                }

                // Passing true also deletes the user's related membership data.
                System.Web.Security.Membership.DeleteUser(userName, true);
                // The query string is stripped before DeleteUserText is appended; Page_Load
                // encodes and shows that value after the redirect.
                string path = Request.Url.ToString();
                if (path.Contains("?"))
                    path = path.Substring(0, path.IndexOf("?"));
                Response.Redirect(path + "?DeleteUserText=" + HttpUtility.UrlEncode(userName.Replace("hybridprovider:", string.Empty) + " has been deleted."));
            }
            catch (Exception ex)
            {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Warning);
            }
        }

        private void GetAllUsers()
        {
            litError.Text = string.Empty;
            try
            {
                ddlClients.Items.Clear();
                ddlConsultants.Items.Clear();
                // Administrators are collected by display name and compared with membership user
                // names; anyone matching is left out of both lists.
                HybridProvider provider = ProviderHelpers.NewProvider();
                ArrayList siteAdmins = new ArrayList();
                using (SPWeb web = SharePointHelpers.GetRootWeb())
                {
                    foreach (SPUser user in web.SiteAdministrators)
                        siteAdmins.Add(user.Name);
                }
                System.Web.Security.MembershipUserCollection users = provider.GetAllUsers(HybridProvider.ProviderType.Internal);
                foreach (System.Web.Security.MembershipUser user in users)
                {
                    if (!siteAdmins.Contains(user.UserName))
                    {                
                        // Items show the user name and carry the e-mail address as value; later
                        // lookups find the user by the text, and the value is used only to check
                        // that something is selected.
                        ddlConsultants.Items.Add(new ListItem(user.UserName, user.Email));                      
                    }
                }
                users = provider.GetAllUsers(HybridProvider.ProviderType.External);
                foreach (System.Web.Security.MembershipUser user in users)
                {
                    if (!siteAdmins.Contains(user.UserName))
                        ddlClients.Items.Add(new ListItem(user.UserName, user.Email));
                }
            }
            catch (Exception ex)
            {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Warning);
            }
        }

        private void GetGroupsForUser()
        {
            string userName = string.Empty;
            string displayName = string.Empty;
            // Returns early with a warning when the active list has no selection, leaving the
            // previous group list in place.
            if (rdoClients.Checked)
            {
                if (string.IsNullOrEmpty(ddlClients.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Warning);
                    return;
                }
                userName = ddlClients.SelectedValue;
                displayName = ddlClients.SelectedItem.Text;
            }
            else
            {
                if (string.IsNullOrEmpty(ddlConsultants.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Warning);
                    return;
                }
                userName = ddlConsultants.SelectedValue;
                displayName = ddlConsultants.SelectedItem.Text;
            }

            litError.Text = string.Empty;
            cblGroups.Items.Clear();
            try
            {
                using (SPWeb web = SharePointHelpers.GetRootWeb())
                {
                    // The SharePoint user is found by the prefixed login name built from the
                    // drop-down text; if the lookup fails, the catch shows the exception text and
                    // the group list stays empty.
                    SPGroupCollection groups = web.SiteUsers[string.Format("hybridprovider:{0}", displayName)].Groups;
                    // Groups named in the semicolon-separated GroupNamesToIgnore setting are never
                    // offered for removal.
                    List<string> ignoreGroup = new List<string>(ConfigurationManager.AppSettings["GroupNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    foreach (SPGroup group in groups)
                    {
                        if (!ignoreGroup.Contains(group.Name))
                            cblGroups.Items.Add(new ListItem(group.Name, group.ParentWeb.ID.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                litError.Text = ex.ToString();
            }
        }
    }
}
