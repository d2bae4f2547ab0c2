/*
 * Lets an operator set a new password for a user picked from a dropdown, and optionally email it
 * to them. Page_Load fills the dropdown once from the provider, with the user name as text and the
 * email as value. btnOK_Click checks the password, then the user, and resets the password by user
 * name. When chkEmail is checked, it then sends a templated message to the email held in the
 * selected value. Results and exceptions are written to litError.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net.Mail;

// Custom
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class ResetPassword : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Get all users once: a postback restores them from view state
            if (!Page.IsPostBack)
            {
                MembershipUserCollection users = ProviderHelpers.NewProvider().GetAllUsers(HybridProvider.ProviderType.Both);
                foreach (MembershipUser user in users)
                    // We store the Email in the Value property of the ListItem, since UserNames are not reliably unique
                    ddlUsers.Items.Add(new ListItem(user.UserName, user.Email));
            }
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            int usersAffected = 0;
            // Clear the message first so a result from an earlier click does not linger.
            litError.Text = String.Empty;
            try
            {
                // The password is checked before the user, so with both missing only the password
                // prompt shows.
                if (String.IsNullOrEmpty(txtPassword.Text))
                {
                    litError.Text = SharePointHelpers.SetText("Please specify a Password.", SharePointHelpers.CaptionType.Error);
                    return;
                }

                if (String.IsNullOrEmpty(ddlUsers.SelectedValue))
                {
                    litError.Text = SharePointHelpers.SetText("Please select a User.", SharePointHelpers.CaptionType.Error);
                    return;
                }
                // Find the user and update the password
                ProviderHelpers.NewProvider().ResetNewPassword(ddlUsers.SelectedItem.Text, txtPassword.Text);
                
                // Send Email?
                if (chkEmail.Checked)
                {
                    // Build Email
                    MailDefinition md = new MailDefinition();

                    // The "~/" path is resolved against the control passed as owner to
                    // CreateMailMessage.
                    md.BodyFileName = "~/ForgotPasswordBody.txt";
                    md.Subject = "Catalyst Connect - Password Changed";
                    md.IsBodyHtml = true;
                    md.From = "webadmin@portal.example";

                    Dictionary<string, string> replacements = new Dictionary<string, string>();
                    // Each key is replaced in the body file's text by its value.
                    replacements.Add("<% Password %>", txtPassword.Text);
                    replacements.Add("<% UserName %>", ddlUsers.SelectedItem.Text);
                    // The recipient is the selected value, which is the user's email. The message
                    // and the client are both disposed after sending.
                    using (System.Net.Mail.MailMessage msg = md.CreateMailMessage(ddlUsers.SelectedValue, replacements, this))
                    // Send through the configured default email server
                    using (SmtpClient smtpClient = new SmtpClient())
                        smtpClient.Send(msg);
                }

                // Success!
                txtPassword.Text = string.Empty;
                // Read the selected name here, before the selection is cleared just below.
                litError.Text = SharePointHelpers.SetText(String.Format("The password for {0} was successfully changed.", ddlUsers.SelectedItem.Text), SharePointHelpers.CaptionType.Success);
                ddlUsers.ClearSelection();
                // A non-empty SelectedValue was required above, so the list has at least one item
                // here.
                ddlUsers.Items[0].Selected = true;
            }
            catch (Exception ex)
            {
                // If sending mail fails after the reset, the new password stays in place while
                // this error is shown.
                litError.Text = SharePointHelpers.SetText(ex.ToString(), SharePointHelpers.CaptionType.Error);
            }
        }
    }
}
