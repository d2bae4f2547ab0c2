namespace Catalyst.SharePoint.Web {
    
    
    public partial class PictureResizer {
        /// <summary>
        /// frmPictureResizer control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm frmPictureResizer;
    }
}
