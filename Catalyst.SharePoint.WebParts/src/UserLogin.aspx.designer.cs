namespace Catalyst.SharePoint.WebParts {
    public partial class UserLogin {
        protected global::System.Web.UI.HtmlControls.HtmlForm frmUserLogin;
        protected global::System.Web.UI.ScriptManager smAJAX;
        protected global::System.Web.UI.WebControls.Login logLogin;
        protected global::Catalyst.SharePoint.WebParts.UserControls.ForgotPassword fpRetreivePassword;
    }
}
