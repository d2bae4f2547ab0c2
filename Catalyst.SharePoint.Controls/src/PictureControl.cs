namespace Catalyst.SharePoint.Controls
{
    using System;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public class PictureControl : BaseControl
    {
        public PictureControl() { }

        public PictureControl(string name, string value, bool isRequired, string displayName, string serviceURL): base(name, value, isRequired, displayName, serviceURL) { }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // ScriptManager.GetCurrent returns null when the page has no ScriptManager, so the
            // check below must come before any use of Services.
            ScriptManager manager = ScriptManager.GetCurrent(base.Page);
            if (manager == null)
            {
                throw new Exception("A ScriptManager control must exist on the current page.");
            }

            // Adding the reference before render lets the page emit the client proxy script for
            // ServiceURL; a reference is compared by its path, so a service is registered once.
            ServiceReference item = new ServiceReference(this.ServiceURL);
            if (!manager.Services.Any(service => service.Path == item.Path))
            {
                manager.Services.Add(item);
            }
        }
    }
}
