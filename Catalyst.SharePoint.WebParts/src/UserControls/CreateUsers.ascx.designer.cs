namespace Catalyst.SharePoint.WebParts.UserControls {
    public partial class CreateUsers {
        protected global::System.Web.UI.UpdatePanel upCreateUser;
        protected global::System.Web.UI.WebControls.CreateUserWizard cuwUser;
        protected global::System.Web.UI.WebControls.CreateUserWizardStep CreateUserWizardStep1;
        protected global::System.Web.UI.WebControls.CompleteWizardStep CompleteWizardStep1;
    }
}
