using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;
using System.Configuration;

namespace Catalyst.SharePoint.ActiveDirectory
{
    public class ADHelpers
    {
        public static string GetPropertyFromOtherProperty(string propSearchName, string propSearchValue, string propReturnName)
        {
            using (DirectoryEntry entry = GetServiceAccountEntry())
            {
                DirectorySearcher search = new DirectorySearcher(entry);
                // Only the search value is escaped; the attribute name is inserted as given.
                search.Filter = string.Format("({0}={1})", propSearchName, EscapeLdapFilterValue(propSearchValue));
                search.PropertiesToLoad.Add(propReturnName);
                SearchResult result = search.FindOne();

                // More than one value for the requested attribute is treated the same as no
                // match.
                if (result != null && result.Properties[propReturnName].Count == 1)
                    return result.Properties[propReturnName][0].ToString();
                else
                    return "User not found.";
            }
        }
        public static DirectoryEntry GetDirectoryEntry(string path, string username, string password)
        {
            return new DirectoryEntry(path, username, password, AuthenticationTypes.Secure);
        }

        /// <summary>
        /// An entry bound with the service account of the settings; the directory's root when no
        /// path is given.
        /// </summary>
        internal static DirectoryEntry GetServiceAccountEntry(string path = null)
        {
            return GetDirectoryEntry(path ?? ConfigurationManager.ConnectionStrings["LocalAdServer"].ConnectionString, ConfigurationManager.AppSettings["ADDomainBlackslashUsername"], ConfigurationManager.AppSettings["ADPassword"]);
        }

        /// <summary>
        /// The directory users whose account name matches usernameToMatch (its '%' wildcards become
        /// the directory's '*'; empty matches everyone) and, when a date is given, who have not
        /// logged on since it.
        /// </summary>
        public static List<ADUser> GetProfiles(string usernameToMatch, DateTime? userInactiveSinceDate)
        {
            string name = string.IsNullOrEmpty(usernameToMatch) ? "*" : EscapeLdapFilterValue(usernameToMatch).Replace("%", "*");
            string filter = string.Format("(&(objectClass=user)(sAMAccountName={0}))", name);
            if (userInactiveSinceDate.HasValue)
                filter = string.Format("(&{0}(|(!(lastLogon=*))(lastLogon<={1})))", filter, userInactiveSinceDate.Value.ToFileTime());

            List<ADUser> users = new List<ADUser>();
            using (DirectoryEntry entry = GetServiceAccountEntry())
            using (DirectorySearcher search = new DirectorySearcher(entry, filter))
            {
                foreach (SearchResult result in search.FindAll())
                {
                    ADUser user = new ADUser();
                    user.Populate(result);
                    users.Add(user);
                }
            }
            return users;
        }

        public static int GetNumberOfInactiveProfilesSince(DateTime userInactiveSinceDate)
        {
            return GetProfiles(string.Empty, userInactiveSinceDate).Count;
        }

        /// <summary>
        /// Writes the attributes of the user's entry with the service account; an empty value
        /// clears the attribute.
        /// </summary>
        public static void SetProperties(string username, Dictionary<string, string> properties)
        {
            using (DirectoryEntry entry = GetServiceAccountEntry())
            using (DirectorySearcher search = new DirectorySearcher(entry, string.Format("(&(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(username))))
            {
                SearchResult result = search.FindOne();
                if (result == null)
                    throw new ArgumentException(string.Format("The directory has no user '{0}'.", username));

                using (DirectoryEntry user = GetServiceAccountEntry(result.Path))
                {
                    foreach (KeyValuePair<string, string> property in properties)
                    {
                        if (!string.IsNullOrEmpty(property.Value))
                            user.Properties[property.Key].Value = property.Value;
                        else if (user.Properties.Contains(property.Key))
                            user.Properties[property.Key].Value = null;
                    }
                    user.CommitChanges();
                }
            }
        }

        /// <summary>
        /// The first value of a property of a search result as text, or an empty string when the
        /// result does not hold it.
        /// </summary>
        public static string GetPropertyFromResult(SearchResult sr, string propertyName)
        {
            if (sr.Properties.Contains(propertyName) && sr.Properties[propertyName].Count > 0)
                return sr.Properties[propertyName][0].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Converts a Windows file time (100-nanosecond intervals since 1601, as lastLogon holds it)
        /// to a local date; an empty or zero value gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetDateTimeFromWindowsFileDate(string fileTime)
        {
            long ticks;
            if (!long.TryParse(fileTime, out ticks) || ticks <= 0)
                return DateTime.MinValue;
            return DateTime.FromFileTime(ticks);
        }

        /// <summary>
        /// Escapes the characters with special meaning in an LDAP filter as backslash plus two hex
        /// digits, so "a*b" becomes "a\2ab". Null input returns null.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash is handled like the other special characters, so an escape
                    // already present in the input is escaped again rather than passed through.
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
