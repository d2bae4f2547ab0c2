using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Catalyst.SharePoint.WebParts {
    public partial class UserLogin : System.Web.UI.Page { }
}
