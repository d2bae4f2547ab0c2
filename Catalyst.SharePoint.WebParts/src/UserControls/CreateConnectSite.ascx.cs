/*
 * Builds a client site, and optionally a project subsite beneath it, from a form where an operator
 * picks membership users and role names. Page_Load fills the user and role dropdowns on the first
 * request. The add and remove link handlers keep cblClientUsers in step with the project user
 * dropdown through BuildProjectUsers. Each chosen user is stored as a list item whose text is
 * "Name (Role)" and whose value is the email, and btnCreateSite_Click parses that text back to
 * pick a group. After creation it redirects with the new web IDs in the CreateText query string,
 * which Page_Load turns into success links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls {
    public partial class CreateConnectSite : System.Web.UI.UserControl {
        /// <summary>
        /// Dropdowns are filled only on the first GET, so postbacks keep the operator's picks from
        /// view state. The redirect after a successful create is also a GET, so it refills them and
        /// shows the links.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e) {
            if (!Page.IsPostBack) {
                GetAllUsers();
                GetPermissions();
                // CreateText holds space-separated web GUIDs written by btnCreateSite_Click. A bad
                // value makes GetCreatedSiteText return an empty string, so nothing is shown.
                if (Request.QueryString["CreateText"] != null)
                    litError.Text = GetCreatedSiteText(Request.QueryString["CreateText"]);
            }
        }

        protected void btnCreateSite_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            // Validation stops at the first failure and shows only that message. cblClientUsers is
            // checked by item count, not selection, because every listed item is a user to add.
            if (string.IsNullOrEmpty(txtClientName.Text)) {
                litError.Text = SharePointHelpers.SetText("Please enter a name for the Client.", SharePointHelpers.CaptionType.Error);
                return;
            }
            if (cblClientUsers.Items.Count == 0) {
                litError.Text = SharePointHelpers.SetText("Please select at least one User to add to the Client Site.", SharePointHelpers.CaptionType.Error);
                return;
            }
            if (chkProject.Checked) {
                if (string.IsNullOrEmpty(txtProjectName.Text)) {
                    litError.Text = SharePointHelpers.SetText("Please enter a name for the Project.", SharePointHelpers.CaptionType.Error);
                    return;
                }
                // With inherit checked, the project reuses the client users, so an empty project
                // list is allowed.
                if (cblProjectUsers.Items.Count == 0 && !chkInheritPermissions.Checked) {
                    litError.Text = SharePointHelpers.SetText("Please select at least one User to add to the Project Site.", SharePointHelpers.CaptionType.Error);
                    return;
                }
            }

            HybridProvider provider = ProviderHelpers.NewProvider();
            // The URL name is lowercased with spaces and ampersands removed, e.g. "Big Client &
            // Co" becomes "bigclientco". The display title and the group names below still use the
            // raw text.
            string clientTitle = txtClientName.Text.ToLower().Replace(" ", string.Empty).Replace("&", string.Empty);
            SPWebTemplate clientTemplate = null;
            // "DEFAULT" selects the built-in STS#0 template among templates for locale 1033. Any
            // other value is matched by name among the custom templates. If nothing matches,
            // clientTemplate stays null.
            string clientSiteTemplateName = ConfigurationManager.AppSettings["ClientTemplate"];
            using (SPSite rootSite = SharePointHelpers.NewSite()) {
                if (clientSiteTemplateName == "DEFAULT") {
                    foreach (SPWebTemplate template in rootSite.GetWebTemplates(1033)) {
                        if (template.Name == "STS#0") {
                            clientTemplate = template;
                            break;
                        }
                    }
                } else {
                    foreach (SPWebTemplate template in rootSite.GetCustomWebTemplates(1033)) {
                        if (template.Name == clientSiteTemplateName) {
                            clientTemplate = template;
                            break;
                        }
                    }
                }
            }
            // Same lookup as the client template, driven by the ProjectTemplate setting.
            SPWebTemplate projectTemplate = null;
            string projectSiteTemplateName = ConfigurationManager.AppSettings["ProjectTemplate"];
            using (SPSite rootSite = SharePointHelpers.NewSite()) {
                if (projectSiteTemplateName == "DEFAULT") {
                    foreach (SPWebTemplate template in rootSite.GetWebTemplates(1033)) {
                        if (template.Name == "STS#0") {
                            projectTemplate = template;
                            break;
                        }
                    }
                } else {
                    foreach (SPWebTemplate template in rootSite.GetCustomWebTemplates(1033)) {
                        if (template.Name == projectSiteTemplateName) {
                            projectTemplate = template;
                            break;
                        }
                    }
                }
            }
            try {
                // The last two arguments ask for unique permissions and no conversion of an
                // existing folder. The web is disposed when the block ends, including after the
                // redirect.
                using (SPWeb clientWeb = SharePointHelpers.GetAllWebs().Add(SharePointHelpers.GetWebUrlName(clientTitle),
                    txtClientName.Text, "This is the main site for " + txtClientName.Text + " Connect! projects.",
                    1033, clientTemplate, true, false)) {
                        // Break Client Site from the Root Site
                        if (!clientWeb.HasUniqueRoleAssignments)
                            clientWeb.BreakRoleInheritance(false);
                        // Get Role Definitions & Create Groups for the Client Site
                        foreach (SPRoleDefinition role in clientWeb.RoleDefinitions) {
                            // Limited Access is skipped here, and GetPermissions skips it too. As
                            // a result, every role name a list item can carry has a matching
                            // "<Client>_<Role>" group.
                            if (role.Name == "Limited Access")
                                continue;
                            // The group name joins the raw client name and the role name, e.g.
                            // "Big Client & Co_Contribute". The current user is both owner and
                            // default member. A name that already exists makes Add throw, which
                            // the outer catch reports.
                            clientWeb.SiteGroups.Add(txtClientName.Text + "_" + role.Name, clientWeb.CurrentUser, clientWeb.CurrentUser,
                                "These are the users with " + role.Name + " rights to the " + txtClientName.Text + " Connect! Client Site.");
                            SPRoleAssignment assignment = new SPRoleAssignment(clientWeb.SiteGroups[txtClientName.Text + "_" + role.Name]);
                            assignment.RoleDefinitionBindings.Add(role);
                            clientWeb.RoleAssignments.Add(assignment);
                        }
                        // Create Everyone Group for the Client Site
                        clientWeb.SiteGroups.Add(txtClientName.Text + "_Everyone", clientWeb.CurrentUser, clientWeb.CurrentUser, 
                            "There are all the users who have access to the " + txtClientName.Text + " Connect! Client Site.");
                        // The Everyone group is bound to the Read role, so every added user can at
                        // least read the site.
                        SPRoleAssignment everyoneAssignment = new SPRoleAssignment(clientWeb.SiteGroups[txtClientName.Text + "_Everyone"]);
                        everyoneAssignment.RoleDefinitionBindings.Add(clientWeb.RoleDefinitions["Read"]);
                        clientWeb.RoleAssignments.Add(everyoneAssignment);
                        foreach (ListItem li in cblClientUsers.Items) {
                            try {
                                // Text has the form "Name (Role)". For "user1 (Contribute)", the
                                // last " (" is at index 5, giving "user1". The text after the last
                                // "(" is "Contribute)", and dropping the final character leaves
                                // "Contribute".
                                string userName = li.Text.Substring(0, li.Text.LastIndexOf(" ("));
                                string roleName = li.Text.Substring(li.Text.LastIndexOf("(") + 1);
                                roleName = roleName.Substring(0, roleName.Length - 1);
                                // The item value is the email set in GetAllUsers. The login name
                                // is the provider name, a colon, and the membership user name.
                                MembershipUser user = ProviderHelpers.GetUserFromEmail(li.Value);
                                clientWeb.SiteGroups[txtClientName.Text + "_" + roleName].AddUser(provider.Name + ":" + user.UserName,
                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                                clientWeb.SiteGroups[txtClientName.Text + "_Everyone"].AddUser(provider.Name + ":" + user.UserName,
                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                            } catch (Exception ex) {
                                // A failure for one user is appended and the loop continues with
                                // the next. Any text left in litError later stops the redirect.
                                litError.Text += SharePointHelpers.SetText("Unable to add user: " + li.Text.Substring(0, li.Text.LastIndexOf(" (")) + ": " + ex.ToString() + "<br />",
                                    SharePointHelpers.CaptionType.Error);
                            }
                        }
                        // Update is called after all groups and role assignments are in place on
                        // the client web.
                        clientWeb.Update();
                        // webIds collects one GUID per created web, separated by single spaces.
                        // GetCreatedSiteText splits on that space.
                        StringBuilder webIds = new StringBuilder();
                        // Set Client Site ID: the links are built from the webs themselves
                        webIds.Append(clientWeb.ID);
                        // Build Project Site
                        if (chkProject.Checked) {
                            // Same URL-name rule as clientTitle, applied to the project name.
                            string projectTitle = txtProjectName.Text.ToLower().Replace(" ", string.Empty).Replace("&", string.Empty);
                            // The project web is created as a child of the client web, so its URL
                            // sits under the client site.
                            using (SPWeb projectWeb = clientWeb.Webs.Add(SharePointHelpers.GetWebUrlName(projectTitle),
                                txtProjectName.Text, "This is the project site for " + txtClientName.Text + " " + txtProjectName.Text + ".",
                                1033, projectTemplate, true, false)) {
                                    // Groups and the Everyone assignment mirror the client site
                                    // steps, named from the project name.
                                    if (!projectWeb.HasUniqueRoleAssignments)
                                        projectWeb.BreakRoleInheritance(false);
                                    foreach (SPRoleDefinition role in projectWeb.RoleDefinitions) {
                                        if (role.Name == "Limited Access")
                                            continue;
                                        projectWeb.SiteGroups.Add(txtProjectName.Text + "_" + role.Name, projectWeb.CurrentUser, projectWeb.CurrentUser,
                                            "These are the users with " + role.Name + " rights to the " + txtProjectName.Text + " Connect! Project Site.");
                                        SPRoleAssignment assignment = new SPRoleAssignment(projectWeb.SiteGroups[txtProjectName.Text + "_" + role.Name]);
                                        assignment.RoleDefinitionBindings.Add(role);
                                        projectWeb.RoleAssignments.Add(assignment);
                                    }
                                    // These calls go through clientWeb, while the groups created
                                    // above go through projectWeb.
                                    projectWeb.SiteGroups.Add(txtProjectName.Text + "_Everyone", clientWeb.CurrentUser, clientWeb.CurrentUser,
                                            "There are all the users who have access to the " + txtProjectName.Text + " Connect! Project Site.");
                                    SPRoleAssignment projectEveryoneAssignment = new SPRoleAssignment(clientWeb.SiteGroups[txtProjectName.Text + "_Everyone"]);
                                    projectEveryoneAssignment.RoleDefinitionBindings.Add(clientWeb.RoleDefinitions["Read"]);
                                    projectWeb.RoleAssignments.Add(projectEveryoneAssignment);
                                    // Add Users to Groups
                                    if (chkInheritPermissions.Checked) {
                                        foreach (ListItem li in cblClientUsers.Items) {
                                            try {
                                                // Same "Name (Role)" parsing as the client loop.
                                                string userName = li.Text.Substring(0, li.Text.LastIndexOf(" ("));
                                                string roleName = li.Text.Substring(li.Text.LastIndexOf("(") + 1);
                                                roleName = roleName.Substring(0, roleName.Length - 1);
                                                MembershipUser user = ProviderHelpers.GetUserFromEmail(li.Value);
                                                projectWeb.SiteGroups[txtProjectName.Text + "_Everyone"].AddUser(provider.Name + ":" + user.UserName,
                                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                                                projectWeb.SiteGroups[txtProjectName.Text + "_" + roleName].AddUser(provider.Name + ":" + user.UserName,
                                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                                            } catch (Exception ex) {
                                                litError.Text += SharePointHelpers.SetText("Unable to add user: " + li.Text.Substring(0, li.Text.LastIndexOf(" (")) + ": " + ex.ToString() + "<br />",
                                                    SharePointHelpers.CaptionType.Error);
                                            }
                                        }
                                    } else {
                                        foreach (ListItem li in cblProjectUsers.Items) {
                                            try {
                                                // Same "Name (Role)" parsing as the client loop,
                                                // over cblProjectUsers.
                                                string userName = li.Text.Substring(0, li.Text.LastIndexOf(" ("));
                                                string roleName = li.Text.Substring(li.Text.LastIndexOf("(") + 1);
                                                roleName = roleName.Substring(0, roleName.Length - 1);
                                                MembershipUser user = ProviderHelpers.GetUserFromEmail(li.Value);
                                                projectWeb.SiteGroups[txtProjectName.Text + "_Everyone"].AddUser(provider.Name + ":" + user.UserName,
                                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                                                projectWeb.SiteGroups[txtProjectName.Text + "_" + roleName].AddUser(provider.Name + ":" + user.UserName,
                                                    user.Email, user.UserName, "This user was added via CreateConnectSite on " + DateTime.Now.ToString());
                                            } catch (Exception ex) {
                                                litError.Text += SharePointHelpers.SetText("Unable to add user: " + li.Text.Substring(0, li.Text.LastIndexOf(" (")) + ": " + ex.ToString() + "<br />",
                                                    SharePointHelpers.CaptionType.Error);
                                            }
                                        }
                                    }
                                    // Update is called after the project's groups and role
                                    // assignments are in place.
                                    projectWeb.Update();
                                    // Set Project Site ID
                                    webIds.Append(" ");
                                    webIds.Append(projectWeb.ID);
                            }
                        }
                        // The query string is cut so a CreateText value from an earlier redirect
                        // is not repeated in the new URL.
                        string currentLocation = Request.Url.ToString();
                        if (currentLocation.Contains("?"))
                            currentLocation = currentLocation.Substring(0, currentLocation.IndexOf("?"));
                        // With any per-user error, the page stays put so the errors remain
                        // visible, and the links are appended below them. Otherwise it redirects
                        // with the IDs URL-encoded.
                        if (!string.IsNullOrEmpty(litError.Text))
                            litError.Text += GetCreatedSiteText(webIds.ToString());
                        else
                            Response.Redirect(currentLocation + "?CreateText=" + HttpUtility.UrlEncode(webIds.ToString()));
                }
            } catch (Exception ex) {
                // Exceptions from creating webs or groups land here. Any webs already created by
                // this point are left as they are.
                litError.Text += SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        /// <summary>
        /// Toggling the project option shows or hides the project table and clears any project user
        /// pick.
        /// </summary>
        protected void chkProject_CheckedChanged(object sender, EventArgs e) {
            litError.Text = string.Empty;
            ddlProjectUsers.ClearSelection();
            tblProjects.Visible = chkProject.Checked;
        }

        /// <summary>
        /// Selected items are collected before removal so the collection is not changed while it is
        /// being enumerated.
        /// </summary>
        protected void lnkClientRemoveSelectedUsers_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            if (cblClientUsers.SelectedIndex < 0) {
                litError.Text = SharePointHelpers.SetText("Please select a User to remove from the Client Site.", SharePointHelpers.CaptionType.Error);
                return;
            }            
            ArrayList remove = new ArrayList();
            foreach (ListItem li in cblClientUsers.Items) {
                if (li.Selected)
                    remove.Add(li);
            }
            foreach (ListItem li in remove) {
                cblClientUsers.Items.Remove(li);
                // Each removed client entry also removes, by email, that user's project dropdown
                // entry and all of their project list entries, even if another client entry for
                // them remains.
                BuildProjectUsers(li, true);
            }
        }

        /// <summary>
        /// Passing null with an empty client list makes BuildProjectUsers empty both project
        /// controls.
        /// </summary>
        protected void lnkClientClearUsers_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            cblClientUsers.Items.Clear();
            BuildProjectUsers(null, false);            
        }

        protected void lnkAddConsultant_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            if (string.IsNullOrEmpty(ddlConsultants.SelectedValue)) {
                litError.Text = SharePointHelpers.SetText("Please select a Consultant.", SharePointHelpers.CaptionType.Error);
                return;
            }
            // The duplicate check matches the full "Name (Role)" text, so the same consultant may
            // be added again under a different role.
            if (UserAlreadyExistsInRole(ddlConsultants.SelectedItem.Text, ddlConsultantPermissions.SelectedValue, cblClientUsers.Items)) {
                litError.Text = SharePointHelpers.SetText(ddlConsultants.SelectedItem.Text + " already has " +
                    ddlConsultantPermissions.SelectedValue + " permissions.", SharePointHelpers.CaptionType.Error);
                return;
            }
            try {
                // The lookup runs inside the try, so if it throws, the message is shown and
                // nothing is added.
                MembershipUser user = ProviderHelpers.GetUserFromEmail(ddlConsultants.SelectedValue);
                cblClientUsers.Items.Add(new ListItem(string.Format("{0} ({1})", ddlConsultants.SelectedItem.Text, ddlConsultantPermissions.SelectedValue),
                    ddlConsultants.SelectedValue));
                // The project dropdown gets the bare name and email. BuildProjectUsers skips the
                // add when an equal item is already present.
                BuildProjectUsers(new ListItem(ddlConsultants.SelectedItem.Text, ddlConsultants.SelectedValue), false);
            } catch (Exception ex) {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        /// <summary>
        /// Same flow as lnkAddConsultant_Click, using the external client users and their
        /// permission dropdown.
        /// </summary>
        protected void lnkAddClient_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            if (string.IsNullOrEmpty(ddlClients.SelectedValue)) {
                litError.Text = SharePointHelpers.SetText("Please select a Client.", SharePointHelpers.CaptionType.Error);
                return;
            }
            if (UserAlreadyExistsInRole(ddlClients.SelectedItem.Text, ddlClientPermissions.SelectedValue, cblClientUsers.Items)) {
                litError.Text = SharePointHelpers.SetText(ddlClients.SelectedItem.Text + " already has " +
                    ddlClientPermissions.SelectedValue + " permissions.", SharePointHelpers.CaptionType.Error);
                return;
            }
            try {
                MembershipUser user = ProviderHelpers.GetUserFromEmail(ddlClients.SelectedValue);
                cblClientUsers.Items.Add(new ListItem(string.Format("{0} ({1})", ddlClients.SelectedItem.Text, ddlClientPermissions.SelectedValue),
                    ddlClients.SelectedValue));
                BuildProjectUsers(new ListItem(ddlClients.SelectedItem.Text, ddlClients.SelectedValue), false);
            } catch (Exception ex) {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        protected void lnkAddProjectUser_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            // The project dropdown can be empty until client users are added, so SelectedItem is
            // checked for null.
            if (ddlProjectUsers.SelectedItem == null) {
                litError.Text = SharePointHelpers.SetText("Please select a User to add to the Project Site.", SharePointHelpers.CaptionType.Error);
                return;
            }
            // The duplicate check applies only within the project list.
            if (UserAlreadyExistsInRole(ddlProjectUsers.SelectedItem.Text, ddlProjectPermissions.SelectedValue, cblProjectUsers.Items)) {
                litError.Text = SharePointHelpers.SetText(ddlProjectUsers.SelectedItem.Text + " already has " +
                    ddlProjectPermissions.SelectedValue + " permissions.", SharePointHelpers.CaptionType.Error);
                return;
            }
            try {
                MembershipUser user = ProviderHelpers.GetUserFromEmail(ddlProjectUsers.SelectedValue);
                cblProjectUsers.Items.Add(new ListItem(string.Format("{0} ({1})", ddlProjectUsers.SelectedItem.Text, ddlProjectPermissions.SelectedValue),
                    ddlProjectUsers.SelectedValue));
            } catch (Exception ex) {
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        protected void lnkRemoveAllUsersProject_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            cblProjectUsers.Items.Clear();
        }

        /// <summary>
        /// Same collect-then-remove pattern as the client removal. The project dropdown is left
        /// unchanged.
        /// </summary>
        protected void lnkRemoveSelectedUsersProject_Click(object sender, EventArgs e) {
            litError.Text = string.Empty;
            if (cblProjectUsers.SelectedIndex < 0) {
                litError.Text = SharePointHelpers.SetText("Please select a User to remove from the Project Site.", SharePointHelpers.CaptionType.Error);
                return;
            }
            ArrayList remove = new ArrayList();
            foreach (ListItem li in cblProjectUsers.Items) {
                if (li.Selected)
                    remove.Add(li);
            }
            foreach (ListItem li in remove)
                cblProjectUsers.Items.Remove(li);
        }

        /// <summary>
        /// Hiding the permission table matches btnCreateSite_Click, which ignores cblProjectUsers
        /// when inherit is checked.
        /// </summary>
        protected void chkInheritPermissions_CheckedChanged(object sender, EventArgs e) {
            tblPermissions.Visible = !chkInheritPermissions.Checked;
        }

        /// <summary>
        /// The URL is attribute-encoded and the title HTML-encoded before they are placed into the
        /// anchor markup.
        /// </summary>
        private string GetSiteURL(SPWeb site) {
            StringBuilder url = new StringBuilder();
            url.Append("<a href='");
            url.Append(HttpUtility.HtmlAttributeEncode(site.Url));
            url.Append("'>");
            url.Append(HttpUtility.HtmlEncode(site.Title));
            url.Append("</a>");
            return url.ToString();
        }

        /// <summary>
        /// For "guidA guidB", each part is parsed as a Guid and its web opened. The result is two
        /// links, each followed by two spaces, wrapped as success text.
        /// </summary>
        private string GetCreatedSiteText(string webIds) {
            try {
                StringBuilder text = new StringBuilder();
                foreach (string webId in webIds.Split(' ')) {
                    using (SPWeb createdWeb = SharePointHelpers.GetWeb(new Guid(webId)))
                        text.Append(GetSiteURL(createdWeb) + "  ");
                }
                return SharePointHelpers.SetText(text.ToString(), SharePointHelpers.CaptionType.Success);
            } catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Linear search over the root web's role definitions. Returns null when no name matches.
        /// </summary>
        private SPRoleDefinition GetRoleDefinition(string name) {
            SPWeb rootWeb = SharePointHelpers.GetRootWeb();
            foreach (SPRoleDefinition role in rootWeb.RoleDefinitions) {
                if (role.Name == name)
                    return role;
            }
            return null;
        }

        /// <summary>
        /// Internal provider users fill ddlConsultants and external ones fill ddlClients. Each item
        /// uses the user name as text and the email as value.
        /// </summary>
        private void GetAllUsers() {
            litError.Text = string.Empty;
            try {
                ddlClients.Items.Clear();
                ddlConsultants.Items.Clear();
                HybridProvider provider = ProviderHelpers.NewProvider();
                ArrayList admins = new ArrayList();
                using (SPWeb root = SharePointHelpers.GetRootWeb()) {
                    // Site administrators are excluded by comparing each administrator's display
                    // name with the membership user name.
                    foreach(SPUser admin in root.SiteAdministrators)
                        admins.Add(admin.Name);
                }
                MembershipUserCollection users = provider.GetAllUsers(HybridProvider.ProviderType.Internal);
                foreach (MembershipUser user in users) {
                    if (admins.Contains(user.UserName))
                        continue;
                    ddlConsultants.Items.Add(new ListItem(user.UserName, user.Email));
                }
                users = provider.GetAllUsers(HybridProvider.ProviderType.External);
                foreach (MembershipUser user in users) {
                    if (admins.Contains(user.UserName))
                        continue;
                    ddlClients.Items.Add(new ListItem(user.UserName, user.Email));
                }
            } catch (Exception ex) {
                // On failure, the dropdowns keep whatever was added before the exception.
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }

        /// <summary>
        /// All three permission dropdowns get the root web's role names except Limited Access. The
        /// same ListItem instance is added to each.
        /// </summary>
        private void GetPermissions() {
            ddlClientPermissions.Items.Clear();
            ddlConsultantPermissions.Items.Clear();
            ddlProjectPermissions.Items.Clear();
            using (SPWeb root = SharePointHelpers.GetRootWeb()) {
                foreach (SPRoleDefinition role in root.RoleDefinitions) {
                    if (role.Name == "Limited Access")
                        continue;
                    ListItem li = new ListItem(role.Name);
                    ddlClientPermissions.Items.Add(li);
                    ddlConsultantPermissions.Items.Add(li);
                    ddlProjectPermissions.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Exact text match against the "Name (Role)" format. For example, "user1" and "Read" match
        /// only an item whose text is "user1 (Read)".
        /// </summary>
        private bool UserAlreadyExistsInRole(string user, string role, ListItemCollection lic) {
            foreach (ListItem li in lic) {
                if (li.Text == string.Format("{0} ({1})", user, role))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Three modes are chosen by the arguments. A null item rebuilds from cblClientUsers. With
        /// deleteUser, every project entry with the item's email is dropped. Otherwise the item is
        /// added to the project dropdown if no equal item is there.
        /// </summary>
        private void BuildProjectUsers(ListItem li, bool deleteUser) {
            litError.Text = string.Empty;
            try {
                if (li == null) {                    
                    // The rebuild clears the project list and strips the " (Role)" suffix from
                    // each client entry for the dropdown.
                    cblProjectUsers.Items.Clear();
                    ddlProjectUsers.Items.Clear();
                    foreach(ListItem item in cblClientUsers.Items)  
                        ddlProjectUsers.Items.Add(new ListItem(item.Text.Substring(0, item.Text.LastIndexOf(" (")), item.Value));
                } else {
                    // The selection flag is cleared because items removed from the checkbox list
                    // arrive selected, and a dropdown cannot render more than one selected item.
                    li.Selected = false;
                    if (deleteUser) {
                        List<ListItem> remove = new List<ListItem>();
                        // Matching is by value (email), so all entries for the user go, whatever
                        // their role.
                        foreach (ListItem item in ddlProjectUsers.Items)
                            if (item.Value == li.Value)
                                remove.Add(item);
                        foreach (ListItem item in remove) {
                            ddlProjectUsers.Items.Remove(item);
                        }
                        remove.Clear();
                        foreach (ListItem item in cblProjectUsers.Items)
                            if (item.Value == li.Value)
                                remove.Add(item);
                        foreach (ListItem item in remove) {
                            cblProjectUsers.Items.Remove(item);
                        }
                    } else {
                        // Contains relies on ListItem equality, which compares text and value.
                        if(!ddlProjectUsers.Items.Contains(li))
                            ddlProjectUsers.Items.Add(li);
                    }
                }
            } catch (Exception ex) {
                // Errors are appended after a line break.
                litError.Text += "<br />" + SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }
    }
}
