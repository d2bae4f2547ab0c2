/*
 * Declares an empty internal class with no members or behavior.
 */
using System.Web.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Authentication
{
    class HybridProfiler
    {

    }
}
