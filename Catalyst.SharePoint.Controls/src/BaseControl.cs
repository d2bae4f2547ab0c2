/*
 * Runs an ASP.NET AJAX script control: during prerender it registers itself with the page's
 * ScriptManager, makes sure a BaseControl sits among the ScriptManager's child controls, and adds
 * a child Panel that shares its ID. At render it gives the ScriptManager a descriptor carrying
 * Value, Name, IsRequired, DisplayName and ServiceURL for a client component named after the
 * runtime type. OnPreRender must run before Render, because descriptors are accepted only from
 * registered script controls.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.UI;

namespace Catalyst.SharePoint.Controls
{
    public class BaseControl : Control, IScriptControl
    {
        private System.Web.UI.WebControls.Panel _pan;

        /// <summary>
        /// Both constructors call SetId, so every instance gets a unique ID.
        /// </summary>
        public BaseControl()
        {
            SetId();
        }

        public BaseControl(string name, string value, bool isRequired, string displayName, string serviceURL)
        {
            SetId();
            this.Name = name;
            this.Value = value;
            this.IsRequired = isRequired;
            this.DisplayName = displayName;
            this.ServiceURL = serviceURL;
        }

        public string Name { get; set; } 
        public string DisplayName { get; set;  }
        public string Value { get; set; }
        public bool IsRequired { get; set; }
        public string ServiceURL { get; set; }

        protected override void OnPreRender(EventArgs e)
        {              
            if (!this.DesignMode)
            {
                ScriptManager sm = ScriptManager.GetCurrent(this.Page);
                if (sm == null)
                    throw new Exception("A ScriptManager control must exist on the current page.");

                // Only direct children of the ScriptManager are checked, and at most one
                // BaseControl is added to them.
                bool found = false;
                foreach (Control c in sm.Controls)
                {
                    if (c is BaseControl)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    sm.Controls.Add(new BaseControl());
                }
           
                sm.RegisterScriptControl(this);
                base.OnPreRender(e);
                // The Panel reuses this control's generated ID.
                _pan = new System.Web.UI.WebControls.Panel();
                _pan.ID = this.ID;
                this.Controls.Add(_pan);
                
            }
        }

        protected override void  Render(System.Web.UI.HtmlTextWriter writer)
        {
            if (!this.DesignMode)
            {
                // No null check is needed here, because OnPreRender throws when no ScriptManager
                // exists.
                ScriptManager.GetCurrent(this.Page).RegisterScriptDescriptors(this);
            }

            base.Render(writer);
        }

        public virtual System.Collections.Generic.IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {


            // ToString gives the runtime type's full name, so subclasses get their own client type
            // name.
            ScriptControlDescriptor descriptor = new ScriptControlDescriptor(this.ToString(), this.ClientID);
            descriptor.AddProperty("value", this.Value);
            descriptor.AddProperty("name", this.Name);
            descriptor.AddProperty("isRequired", this.IsRequired);
            descriptor.AddProperty("displayName", this.DisplayName);
            descriptor.AddProperty("serviceURL", this.ServiceURL);

            yield return descriptor;
        }

        public virtual System.Collections.Generic.IEnumerable<ScriptReference> GetScriptReferences()
        {
            ScriptReference reference = new ScriptReference();
            // For Catalyst.SharePoint.Controls.BaseControl this gives the assembly
            // "Catalyst.SharePoint.Controls" and the script
            // "Catalyst.SharePoint.Controls.BaseControl.js".
            reference.Assembly = this.ToString().Substring(0, this.ToString().LastIndexOf("."));
            reference.Name = string.Format("{0}.js",this);
            yield return reference;
        }

        #region " Private Methods "
        private void SetId()
        {
            // This produces an ID such as "BaseControl_" followed by a new Guid.
            this.ID = string.Format("{0}_{1}", this.ToString().Substring(this.ToString().LastIndexOf(".") + 1), Guid.NewGuid());
        }
        #endregion
    }

}
