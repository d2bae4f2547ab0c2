/*
 * Subclass of BaseControl that adds only two constructors, with all behaviour inherited from the
 * base.
 */
namespace Catalyst.SharePoint.Controls
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public class StringControl : BaseControl
    {
        public StringControl() { }

        /// <summary>
        /// Forwards every argument to BaseControl without changing it.
        /// </summary>
        public StringControl(string name, string value, bool isRequired, string displayName, string serviceURL) : base(name, value, isRequired, displayName, serviceURL) { }
    }
}
