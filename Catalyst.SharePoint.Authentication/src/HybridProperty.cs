using System;
using System.Collections.ObjectModel;
using System.Security;
using System.Text;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// A profile property chosen in the installer: its name, the control type that edits it and
    /// the custom provider data that the profile provider reads back from web.config.
    /// </summary>
    public class HybridProperty
    {
        public HybridProperty()
        {
            Id = Guid.NewGuid();
            IsSQL = true;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string DisplayName { get; set; }
        public bool IsRequired { get; set; }
        public string ServiceURL { get; set; }
        public bool IsSQL { get; set; }

        /// <summary>
        /// The customProviderData attribute of the property's web.config entry, key=value pairs
        /// separated by ';'. Empty display name and service address are left out.
        /// </summary>
        public string SerializeCustomProviderData()
        {
            StringBuilder data = new StringBuilder();
            if (!string.IsNullOrEmpty(DisplayName))
                data.AppendFormat("DisplayName={0};", DisplayName);
            data.AppendFormat("IsRequired={0};IsSQL={1};", IsRequired, IsSQL);
            if (!string.IsNullOrEmpty(ServiceURL))
                data.AppendFormat("ServiceURL={0};", ServiceURL);

            return string.Format("customProviderData=\"{0}\"", SecurityElement.Escape(data.ToString()));
        }
    }

    /// <summary>
    /// The profile properties of the settings, watched by the installer's list.
    /// </summary>
    public class HybridPropertyCollection : ObservableCollection<HybridProperty>
    {
        public void DeleteById(Guid id)
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                if (this[i].Id == id)
                    RemoveAt(i);
            }
        }
    }
}
