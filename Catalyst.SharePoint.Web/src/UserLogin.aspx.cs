using System.Web.UI;

namespace Catalyst.SharePoint.Web
{
    public partial class UserLogin : Page
    {
    }
}
