// Stand-in for SharePoint's request context, elevation, event receivers and layouts page base
// (Microsoft.SharePoint, Microsoft.SharePoint.WebControls).
using System;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace Microsoft.SharePoint
{
    /// <summary>The site and web that the current request's URL points at.</summary>
    public sealed class SPContext
    {
        private readonly SPSiteData _site;
        private readonly SPWeb _web;

        private SPContext(Uri url)
        {
            _site = SPSite.FindByUrl(url.GetLeftPart(UriPartial.Path));
            string path = url.AbsolutePath.TrimEnd('/') + "/";
            _web = _site.AllWebs
                .Where(w => path.StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.ServerRelativeUrl.Length)
                .First();
        }

        /// <summary>The context of the current HTTP request; null outside a request.</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                SPContext context = http.Items["SPContext"] as SPContext;
                if (context == null)
                {
                    context = new SPContext(http.Request.Url);
                    http.Items["SPContext"] = context;
                }
                return context;
            }
        }

        public SPSite Site { get { return new SPSite(_site); } }
        public SPWeb Web { get { return _web; } }

        /// <summary>
        /// The SharePoint login name of the request's user: a forms user "jdoe" of membership
        /// provider P is "P:jdoe", a Windows user keeps its name. Outside a request it is the system
        /// account; an anonymous request has none.
        /// </summary>
        internal static string CurrentLoginName
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return SPSiteData.SystemAccount;
                if (http.User == null || !http.User.Identity.IsAuthenticated)
                    return null;
                if (http.User.Identity is FormsIdentity)
                    return Membership.Provider.Name + ":" + http.User.Identity.Name;
                return http.User.Identity.Name;
            }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPItemEventProperties
    {
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemCheckedIn(SPItemEventProperties properties) { }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Base of the pages served from _layouts.</summary>
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>A folder of the farm's SharePoint "12" folder, such as TEMPLATE.</summary>
        public static string GetGenericSetupPath(string subDirectory)
        {
            return System.IO.Path.Combine(Administration.SPFarm.Local.HivePath, subDirectory.Replace('\\', '/'));
        }
    }

    public static class SPHttpUtility
    {
        /// <summary>The text made safe to stand inside a JavaScript string literal.</summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode);
        }
    }
}
