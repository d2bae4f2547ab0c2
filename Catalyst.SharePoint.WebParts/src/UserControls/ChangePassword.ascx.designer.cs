namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class ChangePassword
    {
        protected global::System.Web.UI.UpdatePanel upChangePassword;
        protected global::System.Web.UI.WebControls.ChangePassword cpChangePassword;
    }
}
