using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;

// Custom
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class ManageProjects : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // On the initial load, load all Sites and User Roles
                // On a "normal" SharePoint site, we allow a user to chose to "Inherit Role Assignments" during creation
                GetClientSites();
                GetProjects();
                GetUsers();
                GetPermissions();
                litError.Text = string.Empty;

                // If we are on "Manage" mode, we might want to update the Label to let the user know the site was created
                if (Request.QueryString["ManageText"] != null)
                    litError.Text = GetCreatedSiteText(Request.QueryString["ManageText"]);
            }
        }

        protected void chkInherit_CheckedChanged(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            tblAddUsers.Visible = !chkInherit.Checked;
        }

        protected void ddlClients_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Load Projects
            GetProjects();
            GetUsers();
        }

        protected void chkCreateNewProject_CheckedChanged(object sender, EventArgs e)
        {
            txtProjectName.Visible = chkCreateNewProject.Checked;
            ddlProjects.Visible = !chkCreateNewProject.Checked;
            GetUsers();
        }

        protected void ddlProjects_SelectedIndexChanged(object sender, EventArgs e)
        {
            GetUsers();
        }

        protected void lnkAddUser_Click(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            if (string.IsNullOrEmpty(ddlUsers.SelectedValue))
            {
                litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Error);
                return;
            }

            try
            {
                // Check for duplication
                if (UserAlreadyExistsInRole(ddlUsers.SelectedItem.Text, ddlPermissions.SelectedValue, cblUsers.Items))
                {
                    litError.Text = SharePointHelpers.SetText(ddlUsers.SelectedItem.Text + " already has " + ddlPermissions.SelectedValue + " permissions.", SharePointHelpers.CaptionType.Error);
                    return;
                }

                // Get the User
                MembershipUser user = ProviderHelpers.GetUserFromEmail(ddlUsers.SelectedValue);

                // Add it to the checkboxlist
                cblUsers.Items.Add(new ListItem(String.Format("{0} ({1})", ddlUsers.SelectedItem.Text, ddlPermissions.SelectedValue), ddlUsers.SelectedValue));
            }
            catch (Exception ex)
            {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
                return;
            }

        }

        protected void lnkClearUsers_Click(object sender, EventArgs e)
        {
            cblUsers.Items.Clear();
        }

        protected void lnkRemoveSelectedUsers_Click(object sender, EventArgs e)
        {
            litError.Text = string.Empty;
            if (cblUsers.SelectedIndex < 0)
                return;

            // Build a list of those not flagged as Selected
            List<ListItem> toKeep = new List<ListItem>();
            foreach (ListItem li in cblUsers.Items)
            {
                if (!li.Selected)
                    toKeep.Add(li);
            }

            // Clear the selectedlist, and add back those not flagged for Deletion
            cblUsers.Items.Clear();
            cblUsers.Items.AddRange(toKeep.ToArray());
        }

        protected void btnUpdateSite_Click(object sender, EventArgs e)
        {
            // reset the status
            litError.Text = string.Empty;

            HybridProvider provider = ProviderHelpers.NewProvider();
            // Safety
            if (String.IsNullOrEmpty(txtProjectName.Text) && chkCreateNewProject.Checked)
            {
                litError.Text = SharePointHelpers.SetText("Please enter a name for the Project.", SharePointHelpers.CaptionType.Error);
                return;
            }

            if (String.IsNullOrEmpty(ddlProjects.SelectedValue) && !chkCreateNewProject.Checked)
            {
                litError.Text = SharePointHelpers.SetText("Please select a Project.", SharePointHelpers.CaptionType.Error);
                return;
            }

            if (String.IsNullOrEmpty(ddlClients.SelectedValue) && chkCreateNewProject.Checked)
            {
                litError.Text = SharePointHelpers.SetText("Please select a Client.", SharePointHelpers.CaptionType.Error);
                return;
            }

            if (cblUsers.Items.Count == 0 && !chkInherit.Checked)
            {
                litError.Text = SharePointHelpers.SetText("Please select at least one User.", SharePointHelpers.CaptionType.Error);
                return;
            }

            /* Since the Site either exists when we get here -OR- we are creating it, use some logic to determine how to proceed
             * newweb only works on EXISTING sites. Otherwise you need to use the Add() method.
             */
            if (chkCreateNewProject.Checked)
            {
                // Get the site template to use
                SPWebTemplate defaultTemplate = null;
                string ProjectTemplate = ConfigurationManager.AppSettings["ProjectTemplate"];
                using (SPSite thisSite = SharePointHelpers.NewSite())
                {
                    if (ProjectTemplate == "DEFAULT")
                    {
                        // Use the Default Team Site template
                        foreach (SPWebTemplate template in thisSite.GetWebTemplates(1033))
                        {
                            // Includes all Trailing characters
                            if (template.Name == "STS#0")
                            {
                                defaultTemplate = template;
                                break;
                            }
                        }
                    }
                    else
                        // Use the Custom Template provided
                        foreach (SPWebTemplate template in thisSite.GetCustomWebTemplates(1033))
                        {
                            // Includes all Trailing characters
                            if (template.Name == ProjectTemplate)
                            {
                                defaultTemplate = template;
                                break;
                            }
                        }
                }

                // Create a new SubWeb 
                using (SPWeb parentWeb = SharePointHelpers.GetWeb(new Guid(ddlClients.SelectedValue)))
                using (SPWeb newSubWeb = parentWeb.Webs.Add(SharePointHelpers.GetWebUrlName(txtProjectName.Text.ToLower().Replace(" ", string.Empty).Replace("&", string.Empty)), txtProjectName.Text, "This is the project site for " + ddlClients.SelectedItem.Text + " " + txtProjectName.Text + ".", 1033, defaultTemplate, true, false))
                {
                    // Break Role Inheritance
                    if (!newSubWeb.HasUniqueRoleAssignments)
                        newSubWeb.BreakRoleInheritance(false);

                    // Create SPGroups: Edit = (Everyone+) and Control = (Everyone+ & Edit)
                    foreach (SPRoleDefinition roleDef in newSubWeb.RoleDefinitions)
                    {
                        if (roleDef.Name == "Limited Access") // The only one the <Everyone> group has by default; done automatically
                            continue;

                        // Create a new SPGroup for the site based on the <Project> + <Permission>
                        newSubWeb.SiteGroups.Add(
                            // Name
                            txtProjectName.Text + "_" + roleDef.Name,
                            // Owner
                            newSubWeb.CurrentUser,
                            // DefaultUser
                            newSubWeb.CurrentUser,
                            // Description
                            "These are the users with " + roleDef.Name + " rights to the " + txtProjectName.Text + " Connect! Project Site.");

                        // Set the rights
                        // Common Error: SPException: The role definition already has a role assignment
                        // We need to make a new RoleAssignment for this specific SPWeb SPGroup (named $Web_PERMISSION)
                        SPRoleAssignment lclSPRoleAssignment = new SPRoleAssignment(newSubWeb.SiteGroups[txtProjectName.Text + "_" + roleDef.Name]);

                        // Based on the "Type" of Permission, set the correct ones
                        lclSPRoleAssignment.RoleDefinitionBindings.Add(roleDef);

                        // Commit
                        newSubWeb.RoleAssignments.Add(lclSPRoleAssignment);
                    }

                    /* Create another diminished SPGroup too
                     *  This is to make sure the SPGroup has a non-null value for security purposes
                     */
                    newSubWeb.SiteGroups.Add(
                        // Name
                        txtProjectName.Text + "_Everyone",
                        // Owner
                        newSubWeb.CurrentUser,
                        // DefaultUser
                        newSubWeb.CurrentUser,
                        // Description
                        "There are all the users who have access to the " + txtProjectName.Text + " Connect! Project Site.");

                    // Use the "Everyone" SPGroup
                    SPRoleAssignment readKeySPRoleAssignment = new SPRoleAssignment(newSubWeb.SiteGroups[txtProjectName.Text + "_Everyone"]);

                    // Add the permission + definition
                    readKeySPRoleAssignment.RoleDefinitionBindings.Add(newSubWeb.RoleDefinitions["Read"]);

                    // Commit
                    newSubWeb.RoleAssignments.Add(readKeySPRoleAssignment);

                    // Inherit
                    if (chkInherit.Checked)
                    {
                        // Add all old Users -> New Users
                        foreach (SPUser user in parentWeb.SiteGroups[parentWeb.Title + "_Everyone"].Users)
                        {
                            newSubWeb.SiteGroups[newSubWeb.Title + "_Everyone"].AddUser(user);
                        }

                        // All the Permissions
                        foreach (ListItem permission in ddlPermissions.Items)
                        {
                            // Add all users of that group to the new subweb
                            foreach (SPUser user in parentWeb.SiteGroups[parentWeb.Title + "_" + permission.Text].Users)
                            {
                                // Everyone + specific permissions
                                newSubWeb.SiteGroups[newSubWeb.Title + "_" + permission.Text].AddUser(user);
                            }
                        }
                    }
                    else
                    {
                        // Add new users
                        foreach (ListItem li in cblUsers.Items)
                        {
                            try
                            {
                                // Get the User's Name + Role
                                string UserName = li.Text.Substring(0, li.Text.LastIndexOf(" ("));
                                string UserRole = li.Text.Substring(li.Text.LastIndexOf("(") + 1);
                                UserRole = UserRole.Substring(0, UserRole.Length - 1);

                                // Get the MembershipUser from the value - Guaranteed unique
                                MembershipUser mu = ProviderHelpers.GetUserFromEmail(li.Value);

                                // Add the user
                                // Everyone
                                newSubWeb.SiteGroups[txtProjectName.Text + "_Everyone"].AddUser(provider.Name + ":" + mu.UserName, mu.Email, mu.UserName, "This user was added via ManageProjects on " + DateTime.Now.ToString());

                                // With Role
                                newSubWeb.SiteGroups[txtProjectName.Text + "_" + UserRole].AddUser(provider.Name + ":" + mu.UserName, mu.Email, mu.UserName, "This user was added via ManageProjects on " + DateTime.Now.ToString());
                            }
                            catch (Exception ex)
                            {
                                // Report the failure and continue with the next user
                                litError.Text += SharePointHelpers.SetText("Unable to add user: " + li.Text.Substring(0, li.Text.LastIndexOf(" (")) + ": " + ex.ToString() + "<br />", SharePointHelpers.CaptionType.Error);
                            }
                        }
                    }

                    // Commit, also when a user could not be added: the project stands and its errors are shown
                    try
                    {
                        newSubWeb.Update();
                        parentWeb.Update();
                        if (!string.IsNullOrEmpty(litError.Text))
                            litError.Text += GetCreatedSiteText(newSubWeb.ID.ToString());
                        else
                        {
                            // Redirect to an sucess page - Strip URLQueryString if already exists
                            string Url = Request.Url.ToString();
                            if (Url.Contains("?"))
                                Url = Url.Substring(0, Url.IndexOf("?"));

                            Response.Redirect(Url + "?ManageText=" + HttpUtility.UrlEncode(newSubWeb.ID.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
                    }
                }
            }
            else
            {
                // Update an existing SubWeb site with new groups/permissions/users
                using (SPWeb lclSubWeb = SharePointHelpers.GetWeb(new Guid(ddlProjects.SelectedValue)))
                {
                    // Get Users
                    List<string> lclTab = new List<string>();
                    lclTab.Add("Everyone");
                    foreach (ListItem permission in ddlPermissions.Items)
                    {
                        lclTab.Add(permission.Text);
                    }

                    // Create SPGroups: Edit = (Everyone+) and Control = (Everyone+ & Edit)
                    foreach (SPRoleDefinition roleDef in lclSubWeb.RoleDefinitions)
                    {
                        if (roleDef.Name == "Limited Access") // The only one the <Everyone> group has by default; done automatically
                            continue;

                        try
                        {
                            // Throws an exception when it doesn't exist...
                            int i = lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + roleDef.Name].Users.Count;
                        }
                        catch
                        {
                            // Create a new SPGroup for the site based on the web + Permission
                            lclSubWeb.SiteGroups.Add
                            (
                                // Name
                                lclSubWeb.Title + "_" + roleDef.Name,
                                // Owner
                                lclSubWeb.CurrentUser,
                                // DefaultUser
                                lclSubWeb.CurrentUser,
                                // Description
                                "Thes are the users with " + roleDef.Name + " rights to the " + lclSubWeb.Title + " Connect! Project Site."
                            );

                            // Set the rights
                            // Common Error: SPException: The role definition already has a role assignment
                            // We now need to make a new RoleAssignment for this specific SPWeb SPGroup of next (named $Web_PERMISSION)
                            SPRoleAssignment lclSPRoleAssignment = new SPRoleAssignment(lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + roleDef.Name]);

                            // Based on the "Type" of Permission, set the correct ones
                            lclSPRoleAssignment.RoleDefinitionBindings.Add(roleDef);
                            
                            // Commit
                            lclSubWeb.RoleAssignments.Add(lclSPRoleAssignment);
                        }
                    }

                    try
                    {
                        // Throws an exception when it doesn't exist...
                        int i = lclSubWeb.SiteGroups[lclSubWeb.Title + "_Everyone"].Users.Count;
                    }
                    catch
                    {
                        /* Create one more SPGroup
                         *  This is to make sure the SPGroup has a non-null value for security purposes
                         */
                        lclSubWeb.SiteGroups.Add(
                            // Name
                            lclSubWeb.Title + "_Everyone",
                            // Owner
                            lclSubWeb.CurrentUser,
                            // DefaultUser
                            lclSubWeb.CurrentUser,
                            // Description
                            "These are all the users who have access to the " + lclSubWeb.Title + " Connect! Project Site."
                        );

                        // Use the "READ" SPGroup
                        SPRoleAssignment readKeySPRoleAssignment = new SPRoleAssignment(lclSubWeb.SiteGroups[lclSubWeb.Title + "_Everyone"]);

                        // Add the permission + definition
                        readKeySPRoleAssignment.RoleDefinitionBindings.Add(lclSubWeb.RoleDefinitions["Read"]);

                        // Commit
                        lclSubWeb.RoleAssignments.Add(readKeySPRoleAssignment);
                    }

                    // Remove all current users (EXCEPT THE ADMIN USER WHICH CANT BE REMOVED)
                    /* We should really only have one of two options: Inherit the parent permissions OR specify new users/roles.
                     */
                    foreach (string permission in lclTab)
                    {
                        // Foreach User
                        List<SPUser> usersToRemove = new List<SPUser>();
                        foreach (SPUser user in lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + permission].Users)
                        {
                            // We can never remove the admin user
                            if (user.ID == lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + permission].Owner.ID)
                                continue;

                            // Otherwise we are free to remove them from the list
                            usersToRemove.Add(user);
                        }

                        // Remove Users
                        foreach (SPUser user in usersToRemove)
                        {
                            lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + permission].RemoveUser(user);
                        }
                        lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + permission].Update();
                    }

                    // inherit
                    if (chkInherit.Checked)
                    {
                        foreach (ListItem permission in ddlPermissions.Items)
                        {
                            // Add all users of that group to the new subweb - No Permissions to specify thankfully
                            foreach (SPUser user in lclSubWeb.ParentWeb.SiteGroups[lclSubWeb.ParentWeb.Title + "_" + permission.Text].Users)
                            {
                                // Everyone + specific permissions
                                lclSubWeb.SiteGroups[lclSubWeb.Title + "_" + permission.Text].AddUser(user);
                            }
                        }

                        // Add all old Users -> New Users
                        foreach (SPUser user in lclSubWeb.ParentWeb.SiteGroups[lclSubWeb.ParentWeb.Title + "_Everyone"].Users)
                        {
                            lclSubWeb.SiteGroups[lclSubWeb.Title + "_Everyone"].AddUser(user);
                        }
                    }
                    else
                    {
                        // Add new users
                        foreach (ListItem li in cblUsers.Items)
                        {
                            // Get the User's Name + Role
                            string UserName = li.Text.Substring(0, li.Text.LastIndexOf(" ("));
                            string UserRole = li.Text.Substring(li.Text.LastIndexOf("(") + 1);
                            UserRole = UserRole.Substring(0, UserRole.Length - 1);

                            try
                            {
                                // Get the MembershipUser from the value - Guaranteed unique
                                MembershipUser mu = ProviderHelpers.GetUserFromEmail(li.Value);

                                // Add the user
                                // Everyone
                                lclSubWeb.SiteGroups[ddlProjects.SelectedItem.Text + "_Everyone"].AddUser(provider.Name + ":" + mu.UserName, mu.Email, mu.UserName, "This user was added via ManageProjects on " + DateTime.Now.ToString());

                                // With Role
                                lclSubWeb.SiteGroups[ddlProjects.SelectedItem.Text + "_" + UserRole].AddUser(provider.Name + ":" + mu.UserName, mu.Email, mu.UserName, "This user was added via ManageProjects on " + DateTime.Now.ToString());
                            }
                            catch (Exception ex)
                            {
                                // Report the failure and continue with the next user
                                litError.Text += SharePointHelpers.SetText("Unable to add user: " + UserName + ": " + ex.ToString() + "<br />", SharePointHelpers.CaptionType.Error);
                            }
                        }
                    }

                    // Commit
                    lclSubWeb.Update();
                    litError.Text += SharePointHelpers.SetText("The Project was updated.", SharePointHelpers.CaptionType.Success);
                }
            }
        }

        // Private Members
        private string GetCreatedSiteText(string webId)
        {
            try
            {
                using (SPWeb createdWeb = SharePointHelpers.GetWeb(new Guid(webId)))
                {
                    return SharePointHelpers.SetText("<a href=\"" + HttpUtility.HtmlAttributeEncode(createdWeb.Url) + "\">" + HttpUtility.HtmlEncode(createdWeb.Title) + "</a>", SharePointHelpers.CaptionType.Success);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void GetPermissions()
        {
            ddlPermissions.Items.Clear();
            using (SPWeb lclWeb = SharePointHelpers.GetRootWeb())
            {
                foreach (SPRoleDefinition roleDef in lclWeb.RoleDefinitions)
                {
                    // Skip this built-in one thats used by DEFAULT
                    if (roleDef.Name == "Limited Access")
                        continue;

                    // Add them all
                    ListItem lclListItem = new ListItem(roleDef.Name);
                    ddlPermissions.Items.Add(lclListItem);
                }
            }
        }

        private void GetUsers()
        {
            litError.Text = string.Empty;
            cblUsers.Items.Clear();
            ddlUsers.Items.Clear();

            HybridProvider provider = ProviderHelpers.NewProvider();
            try
            {
                if (string.IsNullOrEmpty(ddlClients.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a Client Site.", SharePointHelpers.CaptionType.Error);
                    return;
                }

                // Load the users for populating the entire DDL, then the checkboxlist of added users
                // We can only add users that are in the Client site in the first place
                using (SPWeb parentWeb = SharePointHelpers.GetWeb(new Guid(ddlClients.SelectedValue)))
                {
                    // Get all users who can be added - Enumerate all SPGroups
                    foreach (SPGroup group in parentWeb.Groups)
                    {
                        foreach (SPUser spUser in group.Users)
                        {
                            // Skip the admin
                            if (spUser.IsSiteAdmin)
                                continue;

                            if (!String.IsNullOrEmpty(spUser.Email))
                            {
                                // Use their Name + Email, since thats all we have
                                ddlUsers.Items.Add(new ListItem(spUser.Name, spUser.Email));
                            }
                        }
                    }
                }

                // If we only need to select a Client, bail out now
                if (chkCreateNewProject.Checked)
                    return;

                // Get the users that are already in the Project Site
                if (string.IsNullOrEmpty(ddlProjects.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a Project Site.", SharePointHelpers.CaptionType.Error);
                    return;
                }

                using (SPWeb projectWeb = SharePointHelpers.GetWeb(new Guid(ddlProjects.SelectedValue)))
                {
                    // Get the users that are already in this group
                    foreach (SPGroup group in projectWeb.Groups)
                    {
                        // Get the users from by removing the "GroupName" from the "GroupName_Permission"
                        string role = group.Name.Substring(group.Name.LastIndexOf("_") + 1);

                        // Skip 
                        if (role == "Everyone")
                            continue;

                        foreach (SPUser spUser in group.Users)
                        {
                            // Skip the admin
                            if (spUser.IsSiteAdmin)
                                continue;

                            // Skip users without emails
                            if (!String.IsNullOrEmpty(spUser.Email))
                                cblUsers.Items.Add(new ListItem(String.Format("{0} ({1})", spUser.Name, role), spUser.Email));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        private void GetClientSites()
        {
            // Rest
            ddlClients.Items.Clear();

            // Capture Root SPWeb Id so I can exclude it
            Guid RootWebId = Guid.Empty;
            using (SPWeb rootWeb = SharePointHelpers.GetRootWeb())
            {
                RootWebId = rootWeb.ID;
            }

            // SiteNamesToIgnore contains semicolon delims we must explicity strip out
            List<string> SitesToIgnore = new List<string>(ConfigurationManager.AppSettings["SiteNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

            // Get all SPWebs available that are directly under the Root SPWeb
            SPWebCollection webs = SharePointHelpers.GetAllWebs();
            for (int u = 0; u < webs.Count; u++)
            {
                using (SPWeb thisWeb = webs[u])
                {
                    if (thisWeb.ParentWebId == RootWebId && !SitesToIgnore.Contains(thisWeb.Name))
                        ddlClients.Items.Add(new ListItem(thisWeb.Title, thisWeb.ID.ToString()));
                }
            }
        }

        private void GetProjects()
        {
            litError.Text = string.Empty;
            if (string.IsNullOrEmpty(ddlClients.SelectedValue))
            {
                // Safety
                litError.Text = SharePointHelpers.SetText("Please select a Site.", SharePointHelpers.CaptionType.Error);
                return;
            }

            // Rest
            ddlProjects.Items.Clear();

            using (SPWeb parentWeb = SharePointHelpers.GetWeb(new Guid(ddlClients.SelectedValue)))
            {
                for (int i = 0; i < parentWeb.Webs.Count; i++)
                {
                    using (SPWeb childWeb = parentWeb.Webs[i])
                    {
                        // Add them all
                        ListItem lclProjectListItem = new ListItem(childWeb.Title, childWeb.ID.ToString());
                        if (!ddlProjects.Items.Contains(lclProjectListItem))
                            ddlProjects.Items.Add(lclProjectListItem);
                    }
                }
            }
        }

        private bool UserAlreadyExistsInRole(string user, string role, ListItemCollection lic)
        {
            foreach (ListItem li in lic)
            {
                if (li.Text == String.Format("{0} ({1})", user, role))
                    return true;
            }

            return false;
        }
    }
}
