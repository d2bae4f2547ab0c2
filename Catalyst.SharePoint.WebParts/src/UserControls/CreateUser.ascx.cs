/*
 * A user control that assigns membership users to site groups. A site collection administrator can
 * either pick an existing internal user ("consultant") or external user ("client") and add them to
 * a chosen child site of the root, or create a new user; other users can only create new users for
 * the current web. On the first request, Page_Load fills every drop-down under elevated privileges
 * and stores an AdminUser flag (and, for non-admins, the current web's ID) in ViewState.
 * btnCreateUser_Click reads that flag and runs CreateNewUser, which does the following in order:
 * validates the form, finds or creates the membership user, adds it to site and root groups, then
 * redirects with a message that Page_Load shows. The reset-password path works only on the client
 * list and shows the new password inline.
 */
namespace Catalyst.SharePoint.WebParts.UserControls
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Configuration;
  using System.Configuration.Provider;
  using System.Web;
  using System.Web.Security;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;

  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.Utilities;

  using Authentication;
  using Utilities;

  /// <summary>
  /// Control to create MOSS users.
  /// </summary>
  public class CreateUser : System.Web.UI.UserControl
  {
    protected UpdatePanel upCreateUser;
    protected CheckBox chkCreateNewUser;
    protected HtmlTableRow rowAddUser;
    protected RadioButton rdoConsultants;
    protected RadioButton rdoClients;
    protected HtmlTableRow rowConsultants;
    /// <summary>
    /// Items carry the user name as text and the email as value, and CreateNewUser looks
    /// consultants up by that email.
    /// </summary>
    protected DropDownList ddlConsultants;
    protected HtmlTableRow rowClients;
    /// <summary>
    /// Items carry the user name as text and the email as value; both reset and lookup use the
    /// text, and the value is only tested for emptiness.
    /// </summary>
    protected DropDownList ddlClients;
    protected HtmlTableRow rowResetPassword;
    /// <summary>
    /// Despite its name, this box holds the secret answer passed to ResetPassword.
    /// </summary>
    protected TextBox txtSecretQuestionReset;
    protected Button btnResetPassword;
    protected Label lblNewPassword;
    protected HtmlTableRow rowNewUser;
    protected TextBox txtUserName;
    protected TextBox txtPassword;
    protected TextBox txtConfirmPassword;
    protected TextBox txtEmail;
    protected TextBox txtSecretQuestion;
    protected TextBox txtSecretAnswer;
    /// <summary>
    /// Item values are web IDs as strings, which CreateNewUser parses back into a Guid.
    /// </summary>
    protected DropDownList ddlSites;
    protected Label lblSites;
    protected DropDownList ddlPermissions;
    protected Button btnCreateUser;
    protected Literal litError;

    /// <summary>
    /// Handles the Page.Load event of the Page control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void Page_Load(object sender, EventArgs e)
    {
      // Lists are built only on the first request; on postback their items and selections come
      // back from view state, and rebuilding them would discard the user's selection.
      if (!IsPostBack)
      {
        // Each loader runs elevated, so reading role definitions, webs, site admins and membership
        // users does not depend on the current user's own rights.
        SPSecurity.RunWithElevatedPrivileges(this.GetPermissions);
        SPSecurity.RunWithElevatedPrivileges(this.GetClientSites);
        SPSecurity.RunWithElevatedPrivileges(this.GetAllUsers);
        // This must run on first load, because it is the only writer of ViewState["AdminUser"],
        // which btnCreateUser_Click and CreateNewUser cast to bool.
        SPSecurity.RunWithElevatedPrivileges(this.UpdateFormForCurrentUser);

        // This shows the confirmation text that CreateNewUser puts in the redirect URL; it is
        // HTML-encoded because it arrives from the query string.
        if (Request.QueryString["CreateUserText"] != null)
          this.litError.Text = SharePointHelpers.SetText(HttpUtility.HtmlEncode(Request.QueryString["CreateUserText"]), SharePointHelpers.CaptionType.Completion);

        // The placeholder text is reset here and again after a successful password reset.
        this.txtSecretQuestionReset.Text = "Secret Answer";
        // Non-admins are locked into new-user mode: the checkbox is forced on and disabled, and
        // the existing-user row is hidden, so the Update User path is unreachable for them.
        if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
        {
          this.chkCreateNewUser.Checked = true;
          this.chkCreateNewUser.Enabled = false;
          this.rowAddUser.Visible = false;
          this.rowNewUser.Visible = true;
          this.btnCreateUser.Text = "Create User";
        }
      }
    }

    /// <summary>
    /// Handles the Click event of the btnResetPassword control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void btnResetPassword_Click(object sender, EventArgs e)
    {
      // Output from any earlier click is cleared, so a failure does not leave a stale password on
      // screen.
      this.litError.Text = string.Empty;
      this.lblNewPassword.Text = string.Empty;
      if (string.IsNullOrEmpty(this.ddlClients.SelectedValue))
      {
        this.litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Error);
        return;
      }

      try
      {
        HybridProvider hybridProvider = ProviderHelpers.NewProvider();
        // The reset is keyed by the item's display text (the user name), not its email value, and
        // the current reset-box text is passed as the answer.
        this.lblNewPassword.Text = "New Password: " + hybridProvider.ResetPassword(this.ddlClients.SelectedItem.Text, this.txtSecretQuestionReset.Text);
        this.txtSecretQuestionReset.Text = "Secret Answer";
      }
      catch (Exception ex)
      {
        // The full exception text, including the stack, is shown to the user.
        this.litError.Text = SharePointHelpers.SetText("The following error has occured while resetting the user's password: " + ex.ToString(), SharePointHelpers.CaptionType.Error);
      }
    }

    /// <summary>
    /// Handles the CheckedChanged event of the rdoConsultants control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void rdoConsultants_CheckedChanged(object sender, EventArgs e)
    {
      this.litError.Text = string.Empty;
      // The two radio buttons are kept exclusive by hand. The consultant mode hides the client row
      // and the reset row, so a password reset is only offered for clients.
      if (this.rdoConsultants.Checked) this.rdoClients.Checked = false;
      this.rowConsultants.Visible = true;
      this.rowClients.Visible = false;
      this.rowResetPassword.Visible = false;
    }

    /// <summary>
    /// Handles the CheckedChanged event of the rdoClients control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void rdoClients_CheckedChanged(object sender, EventArgs e)
    {
      this.litError.Text = string.Empty;
      if (this.rdoClients.Checked) this.rdoConsultants.Checked = false;
      this.rowConsultants.Visible = false;
      this.rowClients.Visible = true;
      this.rowResetPassword.Visible = true;
    }

    /// <summary>
    /// Handles the CheckedChanged event of the chkCreateNewUser control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void chkCreateNewUser_CheckedChanged(object sender, EventArgs e)
    {
      // The checkbox switches between selecting an existing user and the new-user form, and the
      // button caption follows it.
      this.rowAddUser.Visible = !this.chkCreateNewUser.Checked;
      this.rowNewUser.Visible = this.chkCreateNewUser.Checked;
      this.btnCreateUser.Text = this.chkCreateNewUser.Checked ? "Create User" : "Update User";
    }

    /// <summary>
    /// Handles the Click event of the btnCreateUser control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    protected void btnCreateUser_Click(object sender, EventArgs e)
    {
      // The cast throws if first-load setup never stored the flag. Admins run the operation under
      // their own identity, and everyone else runs it elevated.
      if ((bool)this.ViewState["AdminUser"])
      {
        CreateNewUser();
      }
      else
      {
        SPSecurity.RunWithElevatedPrivileges(this.CreateNewUser);
      }
    }

    /// <summary>
    /// Gets the permissions.
    /// </summary>
    private void GetPermissions()
    {
      // Clearing first keeps repeated calls from duplicating entries.
      this.ddlPermissions.Items.Clear();
      using (SPWeb current = SharePointHelpers.GetRootWeb())
      {
        foreach (SPRoleDefinition definition in current.RoleDefinitions)
        {
          // Role names come from the root web. The chosen name is later combined with a web title
          // to look up a group, e.g. Title "Alpha" with role "Contribute" gives group
          // "Alpha_Contribute".
          if (definition.Name != "Limited Access")
            this.ddlPermissions.Items.Add(new ListItem(definition.Name));
        }
      }
    }

    /// <summary>
    /// Gets the client sites.
    /// </summary>
    private void GetClientSites()
    {
      this.ddlSites.Items.Clear();
      // The root ID is copied out before the root web is disposed at the end of the using block.
      Guid root = Guid.Empty;
      using (SPWeb current = SharePointHelpers.GetRootWeb())
      {
        root = current.ID;
      }
      // The setting must exist, because a missing key makes Split throw. Entries are
      // semicolon-separated and empty ones are dropped, so "a;;b" ignores "a" and "b".
      List<string> ignoreSites = new List<string>(ConfigurationManager.AppSettings["SiteNamesToIgnore"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
      SPWebCollection sites = SharePointHelpers.GetAllWebs();
      for (int i = 0; i < sites.Count; i++)
      {
        // Each web taken from the collection is disposed after its check.
        using (SPWeb web = sites[i])
        {
          // Only direct children of the root are listed, and the ignore list is matched against
          // the web's Name, not its Title.
          if (web.ParentWebId == root && !ignoreSites.Contains(web.Name))
            this.ddlSites.Items.Add(new ListItem(web.Title, web.ID.ToString()));
        }
      }
    }

    /// <summary>
    /// Gets all users.
    /// </summary>
    private void GetAllUsers()
    {
      this.litError.Text = string.Empty;
      try
      {
        this.ddlClients.Items.Clear();
        this.ddlConsultants.Items.Clear();
        HybridProvider hybridProvider = ProviderHelpers.NewProvider();

        // remove site admins from the lists and don't include them in the drop down.
        ArrayList adminUserNames = new ArrayList();
        // Administrators are matched by their display Name against membership UserName, so an
        // admin whose two names differ will still be listed.
        using (SPWeb web = SharePointHelpers.GetRootWeb())
        {
          foreach (SPUser admin in web.SiteAdministrators)
            adminUserNames.Add(admin.Name);
        }

        // Internal-store users populate the consultant list.
        MembershipUserCollection membershipUsers = hybridProvider.GetAllUsers(HybridProvider.ProviderType.Internal);
        foreach (MembershipUser member in membershipUsers)
        {
          if (!adminUserNames.Contains(member.UserName))
          {
            this.ddlConsultants.Items.Add(new ListItem(member.UserName, member.Email));
          }
        }

        membershipUsers = hybridProvider.GetAllUsers(HybridProvider.ProviderType.External);
        foreach (MembershipUser member in membershipUsers)
        {
          if (!adminUserNames.Contains(member.UserName))
          {
            // When the request URL contains this marker (compared in lower case), only clients
            // whose email ends in the matching domain are listed; otherwise every external user is
            // listed.
            if (this.Page.Request.Url.ToString().ToLower().Contains("fabrikam"))
            {
              if (member.Email.EndsWith("@fabrikam.example"))
                this.ddlClients.Items.Add(new ListItem(member.UserName, member.Email));
            }
            else
              this.ddlClients.Items.Add(new ListItem(member.UserName, member.Email));
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure leaves whichever lists were already filled and shows the exception text.
        this.litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
      }
    }

    /// <summary>
    /// Updates the form for the current user.
    /// </summary>
    private void UpdateFormForCurrentUser()
    {
      // Non-admins see the current web's title instead of the site list, and the current web's ID
      // is stored so that CreateNewUser targets that web.
      if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
      {
        this.lblSites.Visible = true;
        this.lblSites.Text = SPContext.Current.Web.Title;
        this.ddlSites.Visible = false;
        // ViewState.Add runs only on the first load, and the value survives postbacks in view
        // state.
        this.ViewState.Add("AdminUser", false);
        this.ViewState.Add("WebGuid", SPContext.Current.Web.ID.ToString());
      }
      else
      {
        this.lblSites.Visible = false;
        this.lblSites.Text = string.Empty;
        this.ddlSites.Visible = true;
        // No WebGuid is stored for admins, because they pick the target site from ddlSites.
        this.ViewState.Add("AdminUser", true);
      }
    }

    /// <summary>
    /// Creates the new user.
    /// </summary>
    private void CreateNewUser()
    {
      this.litError.Text = string.Empty;
      if (!this.chkCreateNewUser.Checked)
      {
        // The list being checked follows the radio buttons; if neither button is checked, the
        // consultant list is the one tested.
        if (string.IsNullOrEmpty((this.rdoClients.Checked ? this.ddlClients : this.ddlConsultants).SelectedValue))
        {
          this.litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Error);
          return;
        }
      }
      else
      {
        // Checks run in form order and stop at the first failure, so only one message shows at a
        // time.
        if (string.IsNullOrEmpty(this.txtUserName.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the User Name.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.txtPassword.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the Password.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.txtConfirmPassword.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please confirm the Password.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (this.txtPassword.Text != this.txtConfirmPassword.Text)
        {
          this.litError.Text = SharePointHelpers.SetText("The Paswords must match.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.txtEmail.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the Email.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.txtSecretQuestion.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the Secret Question.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.txtSecretAnswer.Text))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the Secret Answer.", SharePointHelpers.CaptionType.Error);
          return;
        }
        if (string.IsNullOrEmpty(this.ddlPermissions.SelectedValue))
        {
          this.litError.Text = SharePointHelpers.SetText("Please the Permissions for this User.", SharePointHelpers.CaptionType.Error);
          return;
        }
        // This check applies in both modes, so a non-admin passes only if the hidden site list
        // still holds at least one entry.
        if (string.IsNullOrEmpty(this.ddlSites.SelectedValue))
        {
          this.litError.Text = SharePointHelpers.SetText("Please enter the Client Site to add this User to.", SharePointHelpers.CaptionType.Error);
          return;
        }
      }

      try
      {
        HybridProvider hybridProvider = ProviderHelpers.NewProvider();
        MembershipUser user = null;
        string name = string.Empty;
        if (!this.chkCreateNewUser.Checked)
        {
          // Consultants are resolved by email through ProviderHelpers, and clients by user name
          // through the hybrid provider without marking them online. If neither radio is checked,
          // user stays null and the method stops below.
          if (this.rdoConsultants.Checked)
            user = ProviderHelpers.GetUserFromEmail(this.ddlConsultants.SelectedValue);
          if (this.rdoClients.Checked)
            user = hybridProvider.GetUser(this.ddlClients.SelectedItem.Text, false);

          if (user == null)
          {
            this.litError.Text = SharePointHelpers.SetText("Failed to find user.", SharePointHelpers.CaptionType.Error);
            return;
          }

          name = user.UserName;
        }
        else
        {
          MembershipCreateStatus status;
          // The new user is created as approved with a fresh Guid as its key; a null result means
          // failure, and the status gives the reason.
          user = hybridProvider.CreateUser(this.txtUserName.Text, this.txtPassword.Text, this.txtEmail.Text, this.txtSecretQuestion.Text, this.txtSecretAnswer.Text, true, Guid.NewGuid(), out status);
          if (user == null)
          {
            this.litError.Text = SharePointHelpers.SetText("Failed to create user: " + status.ToString(), SharePointHelpers.CaptionType.Error);
            return;
          }

          name = user.UserName;
        }

        // add the user to the default set of MOSS permissions.
        if ((bool)this.ViewState["AdminUser"])
        {
          // For admins, the target web is the selected site. The user joins that web's
          // "<Title>_Everyone" group and its "<Title>_<Role>" group; a missing group makes the
          // indexer throw, and the catch below reports it.
          using (SPWeb web = SharePointHelpers.GetWeb(new Guid(this.ddlSites.SelectedValue)))
          {
            // The login name is the provider name, a colon and the user name, which is the claim
            // form that SharePoint expects for membership users.
            web.SiteGroups[web.Title + "_Everyone"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
            web.SiteGroups[web.Title + "_" + this.ddlPermissions.SelectedValue].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
            web.Update();
          }
        }
        else
        {
          // For non-admins, the target is the web whose ID was stored on first load.
          using (SPWeb web = SharePointHelpers.GetWeb(new Guid(this.ViewState["WebGuid"].ToString())))
          {
            web.AllowUnsafeUpdates = true;
            web.SiteGroups[web.Title + "_Everyone"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
            web.SiteGroups[web.Title + "_" + this.ddlPermissions.SelectedValue].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
            web.Update();

            // add to parent sites.
            if (web.ParentWeb != null && web.ParentWeb.ID != SPContext.Current.Site.RootWeb.ID)
            {
              // The ParentWeb instance is disposed here after its groups are updated.
              using (SPWeb parentSite = web.ParentWeb)
              {
                parentSite.AllowUnsafeUpdates = true;
                parentSite.SiteGroups[parentSite.Title + "_Everyone"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
                parentSite.SiteGroups[parentSite.Title + "_" + this.ddlPermissions.SelectedValue].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
                parentSite.Update();
              }
            }
          }
        }

        // Add to CaRMA Everyone, Employees, and Clients group if needed.
        using (SPWeb rootSite = SharePointHelpers.GetRootWeb())
        {
          // Every user joins the root "Everyone" group. New users also join "Clients"; existing
          // users join "Employees" or "Clients" according to the selected radio button.
          rootSite.AllowUnsafeUpdates = true;
          rootSite.SiteGroups["Everyone"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
          if (this.chkCreateNewUser.Checked)
          {
            rootSite.SiteGroups["Clients"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
            rootSite.Update();
          }
          else
          {
            if (this.rdoConsultants.Checked)
            {
              rootSite.SiteGroups["Employees"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
              rootSite.Update();
            }

            if (this.rdoClients.Checked)
            {
              rootSite.SiteGroups["Clients"].AddUser(hybridProvider.Name + ":" + user.UserName, user.Email, user.UserName, "User added to group via CreateUser on " + DateTime.Now.ToShortDateString() + ".");
              rootSite.Update();
            }
          }
        }

        // Both branches redirect with the message in CreateUserText, which Page_Load decodes and
        // shows after the new request.
        if ((bool)this.ViewState["AdminUser"])
        {
          string url = Request.Url.ToString();
          // Any existing query string is dropped first, so ".../Page.aspx?CreateUserText=old"
          // becomes ".../Page.aspx" before the new message is appended.
          if (url.Contains("?")) url = url.Substring(0, url.IndexOf("?"));
          Response.Redirect(url + "?CreateUserText=" + HttpUtility.UrlEncode(name + " has been added to " + this.ddlSites.SelectedItem.Text + " with " + this.ddlPermissions.SelectedItem.Text + " permissions."));
        }
        else
        {
          // Non-admins are sent to the current web's URL, and the message names that web instead
          // of a selected site.
          Response.Redirect(SPContext.Current.Web.Url + "?CreateUserText=" + HttpUtility.UrlEncode(name + " has been added to " + SPContext.Current.Web.Title + " with " + this.ddlPermissions.SelectedItem.Text + " permissions."));
        }
      }
      catch (Exception ex)
      {
        // A failure here can happen after the user was already created or added to some groups;
        // those changes stay in place, and only the exception text is shown.
        this.litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
      }
    }
  }
}
