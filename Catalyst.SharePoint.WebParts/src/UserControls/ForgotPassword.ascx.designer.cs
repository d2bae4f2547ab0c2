namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class ForgotPassword
    {
        protected global::System.Web.UI.UpdatePanel upForgotPassword;
        protected global::System.Web.UI.WebControls.PasswordRecovery prForgotPassword;
    }
}
