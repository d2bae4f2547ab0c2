namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class RemoveUser
    {
        protected global::System.Web.UI.UpdatePanel upRemoveUser;
        protected global::System.Web.UI.WebControls.RadioButton rdoConsultants;
        protected global::System.Web.UI.WebControls.RadioButton rdoClients;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowConsultants;
        protected global::System.Web.UI.WebControls.DropDownList ddlConsultants;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow rowClients;
        protected global::System.Web.UI.WebControls.DropDownList ddlClients;
        protected global::System.Web.UI.WebControls.CheckBoxList cblGroups;
        protected global::System.Web.UI.WebControls.Button btnRemoveFromGroups;
        protected global::System.Web.UI.WebControls.Button btnDeleteUser;
        protected global::System.Web.UI.WebControls.Label litError;
    }
}
