namespace Catalyst.SharePoint.WebParts.UserControls
{
    public partial class ManageProjects
    {
        protected global::System.Web.UI.UpdatePanel upManageProjects;
        protected global::System.Web.UI.WebControls.DropDownList ddlClients;
        protected global::System.Web.UI.WebControls.CheckBox chkCreateNewProject;
        protected global::System.Web.UI.WebControls.TextBox txtProjectName;
        protected global::System.Web.UI.WebControls.DropDownList ddlProjects;
        protected global::System.Web.UI.WebControls.CheckBox chkInherit;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblAddUsers;
        protected global::System.Web.UI.WebControls.DropDownList ddlUsers;
        protected global::System.Web.UI.WebControls.DropDownList ddlPermissions;
        protected global::System.Web.UI.WebControls.LinkButton lnkAddUser;
        protected global::System.Web.UI.WebControls.CheckBoxList cblUsers;
        protected global::System.Web.UI.WebControls.LinkButton lnkRemoveSelectedUsers;
        protected global::System.Web.UI.WebControls.LinkButton lnkClearUsers;
        protected global::System.Web.UI.WebControls.Button btnUpdateSite;
        protected global::System.Web.UI.WebControls.Literal litError;
    }
}
