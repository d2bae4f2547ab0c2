namespace Catalyst.SharePoint.Web {
    
    
    public partial class TestHarness {
        
        /// <summary>
        /// frmTestHarness control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm frmTestHarness;
        
        /// <summary>
        /// smAJAX control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.ScriptManager smAJAX;
        
        /// <summary>
        /// pcTest control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::Catalyst.SharePoint.Controls.PictureControl pcTest;
    }
}
