/*
 * Code-behind for a page that holds a form, a script manager and a picture control, with no logic
 * of its own.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Controls;
using Catalyst.SharePoint.Profiles;

namespace Catalyst.SharePoint.Web
{
    public partial class TestHarness : Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        #endregion
    }
}
