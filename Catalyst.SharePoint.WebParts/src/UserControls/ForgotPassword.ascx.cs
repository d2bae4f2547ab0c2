using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.Security;

namespace Catalyst.SharePoint.WebParts.UserControls
{
    /// <summary>
    /// Password recovery user control.
    /// </summary>
    public partial class ForgotPassword : System.Web.UI.UserControl
    {
    }
}
