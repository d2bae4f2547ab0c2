using System.Collections.Specialized;
using System.Web.Security;
using Catalyst.SharePoint.Authentication;

namespace Catalyst.SharePoint.Utilities
{
    public static class ProviderHelpers
    {
        /// <summary>
        /// Each call builds and initializes a fresh provider named "HybridProvider".
        /// </summary>
        public static HybridProvider NewProvider()
        {
            HybridProvider provider = new HybridProvider();
            provider.Initialize("HybridProvider", new NameValueCollection());
            return provider;
        }

        /// <summary>
        /// The account of either store with that e-mail, or null.
        /// </summary>
        public static MembershipUser GetUserFromEmail(string email)
        {
            HybridProvider provider = NewProvider();
            string username = provider.GetUserNameByEmail(email);
            return username == null ? null : provider.GetUser(username, false);
        }
    }
}
