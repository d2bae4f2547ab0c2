namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class DeleteConnectSite
    {
        protected global::System.Web.UI.UpdatePanel upDeleteConnectSite;
        protected global::System.Web.UI.WebControls.DropDownList ddlDeleteSites;
        protected global::System.Web.UI.WebControls.Button btnDeleteSite;
        protected global::System.Web.UI.WebControls.Literal litError;
    }
}
