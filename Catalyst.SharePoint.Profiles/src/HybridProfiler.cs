/*
 * Serves ASP.NET profile data from two stores: a wrapped SqlProfileProvider for users that
 * ProviderHelpers reports as SQL users, and Active Directory through ADHelpers for everyone else.
 * Per-user calls pick one store by asking a freshly created provider's IsSQLUser about the name.
 * Calls that list or count all users merge results from both stores, while deletions reach only
 * the SQL store. An IsSQL attribute on each property decides whether it is read for SQL users
 * (attribute absent or true) or for directory users (attribute false). IsFeatureInstalledOnThisWeb
 * is the static check that the redirect script placed in userdisp.aspx calls at page run time.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Configuration;
using System.Collections.Specialized;
using System.Web.Configuration;
using System.Web.Profile;
using Catalyst.SharePoint.Utilities;
using Catalyst.SharePoint.ActiveDirectory;

namespace Catalyst.SharePoint.Profiles
{
    [Serializable()]
    public class HybridProfiler : ProfileProvider
    {
        /// <summary>
        /// This wrapped SQL provider holds all SQL-side profile data. It is configured only in
        /// Initialize, so Initialize must run before any other member is used.
        /// </summary>
        SqlProfileProvider _sqlProfiler = new SqlProfileProvider();

        /// Initializes a new instance of the <see cref="HybridProfiler"/> class.
        public HybridProfiler() : base()
        {
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="name">HybridProfiler.</param>
        /// <param name="config">Config params, passed on to the SQL profile provider.</param>
        public override void Initialize(string name, NameValueCollection config)
        {
            try
            {
                // Set rather than added: NameValueCollection.Add would join a configured value and
                // this one with a comma. The catch only guards a read-only or null collection.
                config["connectionStringName"] = "HybridProvider_SQLServer";
            }
            catch
            {
            }

            try
            {
                // Reads the application name from appSettings; if the key is absent a null value
                // is set.
                config["applicationName"] = ConfigurationManager.AppSettings["HybridProvider_ApplicationName"];
            }
            catch
            {
            }

            // The same collection goes to both calls, so any key the base call takes out of it is
            // not seen by the SQL provider.
            base.Initialize(name, config);

            _sqlProfiler.Initialize(name, config);
        }

        /// <summary>
        /// Deletions reach only the SQL store: directory profiles are not removed here, and the
        /// returned count covers SQL rows alone.
        /// </summary>
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            return _sqlProfiler.DeleteInactiveProfiles(authenticationOption, userInactiveSinceDate);
        }

        public override int DeleteProfiles(string[] usernames)
        {
            return _sqlProfiler.DeleteProfiles(usernames);
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            return _sqlProfiler.DeleteProfiles(profiles);
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            // The match string alone picks the store. The SQL branch asks for every record (page
            // 0, size int.MaxValue) instead of the caller's page, and the directory branch ignores
            // paging too, so pageIndex and pageSize have no effect.
            if (ProviderHelpers.NewProvider().IsSQLUser(usernameToMatch))
            {
                totalRecords = 0;
                return _sqlProfiler.FindInactiveProfilesByUserName(authenticationOption, usernameToMatch, userInactiveSinceDate, 0, int.MaxValue, out totalRecords);
            }
            ProfileInfoCollection profiles = new ProfileInfoCollection();
            List<ADUser> users = ADHelpers.GetProfiles(usernameToMatch, userInactiveSinceDate);
            foreach (ADUser user in users)
            {
                profiles.Add(ProfileHelpers.ConvertADUserToSQLUser(user));
            }
            // Here totalRecords is the number of directory users returned.
            totalRecords = users.Count;
            return profiles;
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Routed the same way as the inactive search, but no activity date is passed to the
            // directory lookup.
            if (ProviderHelpers.NewProvider().IsSQLUser(usernameToMatch))
            {
                totalRecords = 0;
                return _sqlProfiler.FindProfilesByUserName(authenticationOption, usernameToMatch, 0, int.MaxValue, out totalRecords);
            }
            ProfileInfoCollection profiles = new ProfileInfoCollection();
            List<ADUser> users = ADHelpers.GetProfiles(usernameToMatch, null);
            foreach (ADUser user in users)
            {
                profiles.Add(ProfileHelpers.ConvertADUserToSQLUser(user));
            }
            totalRecords = users.Count;
            return profiles;
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            totalRecords = 0;
            int count = 0;
            // Both stores are read in full and appended into one collection, and totalRecords is
            // their sum; for example, 3 SQL profiles and 5 directory profiles give 8. The empty
            // match string asks ADHelpers for all users inactive since the date.
            ProfileInfoCollection profiles = _sqlProfiler.GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, 0, int.MaxValue, out count);
            totalRecords = totalRecords + count;
            List<ADUser> users = ADHelpers.GetProfiles(string.Empty, userInactiveSinceDate);
            foreach (ADUser user in users)
            {
                profiles.Add(ProfileHelpers.ConvertADUserToSQLUser(user));
            }
            totalRecords = totalRecords + users.Count;
            return profiles;
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            totalRecords = 0;
            int count = 0;
            ProfileInfoCollection profiles = _sqlProfiler.GetAllProfiles(authenticationOption, 0, int.MaxValue, out count);
            totalRecords = totalRecords + count;
            // The same merge as above, with no date filter on the directory side.
            List<ADUser> users = ADHelpers.GetProfiles(string.Empty, null);
            foreach (ADUser user in users)
            {
                profiles.Add(ProfileHelpers.ConvertADUserToSQLUser(user));
            }
            totalRecords = totalRecords + users.Count;
            return profiles;
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            int sqlCount = _sqlProfiler.GetNumberOfInactiveProfiles(authenticationOption, userInactiveSinceDate);
            // The directory count is added to the SQL count for the same cut-off date.
            sqlCount += ADHelpers.GetNumberOfInactiveProfilesSince(userInactiveSinceDate);
            return sqlCount;
        }

        /// <summary>
        /// The name is read from the SQL provider and assignments are discarded, so it comes only
        /// from the applicationName set in Initialize.
        /// </summary>
        public override string ApplicationName
        {
            get
            {
                return _sqlProfiler.ApplicationName;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets the setting's property values.
        /// </summary>
        /// <param name="context">The settings context.</param>
        /// <param name="collection">The collection of setting properties.</param>
        /// <returns>A collection of setting property values.</returns>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            string username = context["UserName"].ToString();
            SettingsPropertyValueCollection spvc = null;
            HybridPropertyCollection allProps = new HybridPropertyCollection(collection);
            if (ProviderHelpers.NewProvider().IsSQLUser(username))
            {
                SettingsPropertyCollection sqlProperties = new SettingsPropertyCollection();
                // Properties with no IsSQL attribute, or with IsSQL true, are copied and retyped
                // as string so the SQL provider stores and returns them as text.
                foreach (SettingsProperty sp in allProps.GetSQLorADProperties(true))
                {
                    SettingsProperty sp2 = new SettingsProperty(sp);
                    sp2.PropertyType = typeof(string);
                    sqlProperties.Add(sp2);
                }

                SettingsPropertyValueCollection sqlUserProps = _sqlProfiler.GetPropertyValues(context, sqlProperties);
                spvc = new SettingsPropertyValueCollection();

                foreach (SettingsPropertyValue spv in sqlUserProps)
                {
                    // spv.Property is one of the string-typed copies made above, so changing its
                    // type here leaves the caller's collection untouched.
                    SettingsPropertyValue spv2 = new SettingsPropertyValue(spv.Property);
                    spv2.Property.PropertyType = typeof(string);

                    // The deserialized value is preferred, then the raw serialized value, then an
                    // empty string.
                    if (spv.PropertyValue != null)
                    {
                        spv2.PropertyValue = spv.PropertyValue;
                    }
                    else if (spv.SerializedValue != null)
                    {
                        spv2.PropertyValue = spv.SerializedValue;
                    }
                    else
                    {
                        spv2.PropertyValue = string.Empty;
                    }
                    // The declared type is restored after the value is set, so the value stays a
                    // string. For example, a property Age declared as Int32 and stored as 42 comes
                    // back as the string "42" with PropertyType Int32.
                    spv2.Property.PropertyType = allProps[spv.Name].PropertyType;

                    spvc.Add(spv2);
                }

                return spvc;
            }
            else
            {
                spvc = new SettingsPropertyValueCollection();
                // Only properties whose IsSQL attribute is present and false are read from the
                // directory.
                HybridPropertyCollection adProperties = allProps.GetSQLorADProperties(false);

                for (int i = 0; i < adProperties.Count; i++)
                {
                    SettingsPropertyValue pValue = new SettingsPropertyValue(
                         new SettingsProperty(adProperties[i]));

                    // Each property is looked up in the directory by account name, one query per
                    // property; a failed lookup fails the whole read.
                    pValue.PropertyValue = ADHelpers.GetPropertyFromOtherProperty("samaccountname", username, adProperties[i].Name);

                    spvc.Add(pValue);
                }
                // Nulls and the text "null" in any letter case become empty strings, so a stored
                // "NULL" comes back as "".
                SettingsPropertyValueCollection cleanedProps = new SettingsPropertyValueCollection();
                foreach (SettingsPropertyValue spv in spvc)
                {
                    if (spv.PropertyValue == null || spv.PropertyValue.ToString().ToLower().Equals("null"))
                    {
                        spv.PropertyValue = string.Empty;
                    }
                    cleanedProps.Add(spv);
                }
                return cleanedProps;
            }
        }

        /// <summary>
        /// Sets the setting's property values.
        /// </summary>
        /// <param name="context">The settings context.</param>
        /// <param name="collection">The collection of setting properties.</param>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            string username = context["UserName"].ToString();
            if (ProviderHelpers.NewProvider().IsSQLUser(username))
            {
                // Every property in the collection goes to the SQL store here, because the IsSQL
                // attribute is not consulted on writes.
                SettingsPropertyValueCollection newCollection = new SettingsPropertyValueCollection();

                foreach (SettingsPropertyValue spv in collection)
                {
                    // Saved through copies typed as string, leaving the caller's own property
                    // objects as they are.
                    SettingsProperty sp2 = new SettingsProperty(spv.Property);
                    sp2.PropertyType = typeof(string);
                    SettingsPropertyValue spv2 = new SettingsPropertyValue(sp2);
                    spv2.PropertyValue = spv.PropertyValue;
                    newCollection.Add(spv2);
                }

                _sqlProfiler.SetPropertyValues(context, newCollection);
            }
            else
            {
                // For a directory write, every value must be non-null, since ToString is called on
                // each; all names and values are then sent to ADHelpers.SetProperties in one call.
                Dictionary<string, string> dict = new Dictionary<string, string>();

                foreach (SettingsPropertyValue spv in collection)
                {
                    dict.Add(spv.Name, spv.PropertyValue.ToString());
                }

                ADHelpers.SetProperties(username, dict);
            }
        }

        public static bool IsFeatureInstalledOnThisWeb()
        {
            // This needs SPContext.Current, so it works only inside a SharePoint request; it scans
            // the features of the current site's web application by display name.
            foreach (Microsoft.SharePoint.SPFeature feature in Microsoft.SharePoint.SPContext.Current.Web.Site.WebApplication.Features)
            {
                if (feature.Definition.DisplayName.Equals("HybridProfiler"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
