namespace Catalyst.SharePoint.WebParts
{
    public partial class TestHarness
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
