/*
 * Static helpers used around HybridProfiler. They create a provider instance, turn the web.config
 * profile properties into a SettingsPropertyCollection with their custom provider data as
 * attributes, build SettingsContext objects for a login name, and parse or search property values.
 * GetPropertyValuesForUser ties these together by passing a new provider a context for the login
 * and the full property list from web.config.
 */
using System.Linq;
using System.Web.Profile;
using Catalyst.SharePoint.ActiveDirectory;
using Catalyst.SharePoint.Utilities;
using System.Configuration;
using System.Web.Configuration;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;

namespace Catalyst.SharePoint.Profiles
{
    public static class ProfileHelpers
    {
        public static HybridProfiler NewProvider()
        {
            // This is a separate instance given an empty config, which HybridProfiler.Initialize
            // fills with its own connection string name and application name; it is not the
            // instance registered in web.config.
            HybridProfiler provider = new HybridProfiler();
            provider.Initialize("HybridProfiler", new System.Collections.Specialized.NameValueCollection());
            return provider;
        }

        public static SettingsPropertyCollection GetWebDotConfigProperties()
        {
            // Opens the configuration at the root virtual path of the current application.
            Configuration configuration = WebConfigurationManager.OpenWebConfiguration("/");
            ProfileSection profileSection = (ProfileSection)configuration.GetSection("system.web/profile");

            SettingsPropertyCollection collection = new SettingsPropertyCollection();
            foreach (ProfilePropertySettings settings in profileSection.PropertySettings)
            {
                SettingsProperty property = new SettingsProperty(settings.Name);
                property.DefaultValue = settings.DefaultValue;
                // A type of the site's own assemblies may be named without its assembly. An
                // unresolvable type name falls back to string rather than failing.
                property.PropertyType = System.Type.GetType(settings.Type) ?? System.Web.Compilation.BuildManager.GetType(settings.Type, false);
                if (property.PropertyType == null)
                {
                    property.PropertyType = typeof(string);
                }
                // Custom provider data becomes the property's attributes, split on ';' and then at
                // the last '='. "IsSQL=false;DisplayName=Job Title" gives IsSQL = false and
                // DisplayName = Job Title, and "a=b=c" gives key a=b with value c. A key repeated
                // in the data makes Hashtable.Add throw.
                if (!string.IsNullOrEmpty(settings.CustomProviderData))
                {
                    property.Attributes.Clear();
                    string[] items = settings.CustomProviderData.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (string item in items)
                    {
                        if (!item.Contains("="))
                        {
                            throw new System.InvalidOperationException("The 'Custom Provider Data' attribute for Profile Properties needs to be empty or in the form of key=value;key=value;key=value for the Hybrid Profiler.");
                        }
                        property.Attributes.Add(item.Substring(0, item.LastIndexOf("=")), item.Substring(item.LastIndexOf("=") + 1));
                    }
                }
                collection.Add(property);
            }
            return collection;
        }

        /// <summary>
        /// Converts an ADUser to a ProfileInfo object
        /// </summary>
        public static ProfileInfo ConvertADUserToSQLUser(ADUser user)
        {
            // Directory users map to non-anonymous ProfileInfo entries with a size of 0.
            return new ProfileInfo(user.UserName, false, user.LastActivityDate, user.LastUpdatedDate, 0);
        }

        public static SettingsContext GetSharePointContext()
        {
            SettingsContext context = new SettingsContext();
            // Requires SPContext.Current with a signed-in user; the login name goes through
            // GetDomainlessLoginName before HybridProfiler reads it as UserName.
            context["UserName"] = HybridProvider.GetDomainlessLoginName(SPContext.Current.Web.CurrentUser.LoginName);
            context["IsAuthenticated"] = true;
            return context;
        }

        public static SettingsContext GetSharePointContext(string loginName)
        {
            SettingsContext context = new SettingsContext();
            context["UserName"] = HybridProvider.GetDomainlessLoginName(loginName);
            context["IsAuthenticated"] = true;
            return context;
        }

        public static SettingsPropertyValueCollection BuildPropertiesFromRawString(string data, bool trueForSQLFalseForAD)
        {
            SettingsPropertyValueCollection spvc = new SettingsPropertyValueCollection();
            HybridPropertyCollection allProps = new HybridPropertyCollection(GetWebDotConfigProperties());
            SettingsPropertyCollection props = allProps.GetSQLorADProperties(trueForSQLFalseForAD);

            // Each part must contain '='; a missing one makes LastIndexOf return -1 and Substring
            // throw. A name not among the selected properties is skipped.
            string[] parts = data.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                SettingsProperty property = props[part.Substring(0, part.LastIndexOf("="))];
                if (property == null)
                    continue;
                SettingsPropertyValue spv = new SettingsPropertyValue(property);
                // For "Department=Sales" the name is Department and the value is Sales; values
                // stay strings whatever the property's declared type.
                spv.PropertyValue = part.Substring(part.LastIndexOf("=") + 1);
                spvc.Add(spv);
            }
            return spvc;
        }

        public static string GetPropertyValueByDisplayName(SettingsPropertyValueCollection spvc, string displayName)
        {
            // Matching runs in two passes. The first looks for an exact match on a DisplayName
            // attribute; the second matches names ignoring case and spaces, so "Job Title" finds a
            // property named JobTitle. A matched entry with a null value throws on ToString, and
            // no match returns an empty string.
            foreach (SettingsPropertyValue spv in spvc)
            {
                if (spv.Property.Attributes.ContainsKey("DisplayName") && spv.Property.Attributes["DisplayName"].ToString().Equals(displayName))
                {
                    return spv.PropertyValue.ToString();
                }
            }

            foreach (SettingsPropertyValue spv in spvc)
            {
                if (spv.Name.ToLower().Replace(" ", string.Empty).Equals(displayName.ToLower().Replace(" ", string.Empty)))
                {
                    return spv.PropertyValue.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Expects parameter to be the account name, in form domain\user.
        /// </summary>
        public static SettingsPropertyValueCollection GetPropertyValuesForUser(string loginName)
        {
            // Every property defined in web.config is requested, and the provider picks the store
            // from the user name.
            return NewProvider().GetPropertyValues(GetSharePointContext(loginName), GetWebDotConfigProperties());
        }
    }
}
