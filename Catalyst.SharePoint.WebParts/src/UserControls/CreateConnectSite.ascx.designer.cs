namespace Catalyst.SharePoint.WebParts.UserControls {
    public partial class CreateConnectSite {
        protected global::System.Web.UI.UpdatePanel upCreateConnectSite;
        protected global::System.Web.UI.WebControls.TextBox txtClientName;
        protected global::System.Web.UI.WebControls.DropDownList ddlConsultants;
        protected global::System.Web.UI.WebControls.DropDownList ddlConsultantPermissions;
        protected global::System.Web.UI.WebControls.LinkButton lnkAddConsultant;
        protected global::System.Web.UI.WebControls.DropDownList ddlClients;
        protected global::System.Web.UI.WebControls.DropDownList ddlClientPermissions;
        protected global::System.Web.UI.WebControls.LinkButton lnkAddClient;
        protected global::System.Web.UI.WebControls.CheckBoxList cblClientUsers;
        protected global::System.Web.UI.WebControls.LinkButton lnkClientRemoveSelectedUsers;
        protected global::System.Web.UI.WebControls.LinkButton lnkClientClearUsers;
        protected global::System.Web.UI.WebControls.CheckBox chkProject;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblProjects;
        protected global::System.Web.UI.WebControls.TextBox txtProjectName;
        protected global::System.Web.UI.WebControls.CheckBox chkInheritPermissions;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblPermissions;
        protected global::System.Web.UI.WebControls.DropDownList ddlProjectUsers;
        protected global::System.Web.UI.WebControls.DropDownList ddlProjectPermissions;
        protected global::System.Web.UI.WebControls.LinkButton lnkAddProjectUser;
        protected global::System.Web.UI.WebControls.CheckBoxList cblProjectUsers;
        protected global::System.Web.UI.WebControls.LinkButton lnkRemoveSelectedUsersProject;
        protected global::System.Web.UI.WebControls.LinkButton lnkRemoveAllUsersProject;
        protected global::System.Web.UI.WebControls.Button btnCreateSite;
        protected global::System.Web.UI.WebControls.Literal litError;
    }
}
