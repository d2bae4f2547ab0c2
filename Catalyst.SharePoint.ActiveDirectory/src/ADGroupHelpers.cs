/*
 * Finds directory groups and users with DirectorySearcher queries, each on its own entry from
 * ADHelpers that is disposed after its search, so no connection or state is shared between calls.
 * User-to-group and group-to-user lookups both go through FindGroups and then follow memberOf
 * links, which hold the distinguished names of groups.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace Catalyst.SharePoint.ActiveDirectory
{
    /// <summary>
    /// Directory groups and their members, read with the service account of the settings.
    /// </summary>
    public static class ADGroupHelpers
    {
        public static List<ADGroup> GetAllGroups()
        {
            return FindGroups("(objectClass=group)");
        }

        /// <summary>
        /// The groups the user's memberOf names; none for an unknown user.
        /// </summary>
        public static List<ADGroup> GetAllGroupsForUser(string username)
        {
            List<ADGroup> groups = new List<ADGroup>();
            using (DirectoryEntry entry = ADHelpers.GetServiceAccountEntry())
            using (DirectorySearcher search = new DirectorySearcher(entry, string.Format("(&(objectClass=user)(sAMAccountName={0}))", ADHelpers.EscapeLdapFilterValue(username))))
            {
                search.PropertiesToLoad.Add("memberOf");
                SearchResult user = search.FindOne();
                // FindOne returns null when no account matches. A user whose memberOf was not
                // returned has no groups to follow, so the empty list comes back.
                if (user == null || !user.Properties.Contains("memberOf"))
                    return groups;

                // Each memberOf value is a distinguished name that is escaped and searched again
                // as a group, so there is one extra query per group. A name that no longer matches
                // a group adds nothing.
                foreach (object groupName in user.Properties["memberOf"])
                {
                    groups.AddRange(FindGroups(string.Format("(&(objectClass=group)(distinguishedName={0}))", ADHelpers.EscapeLdapFilterValue(groupName.ToString()))));
                }
            }
            return groups;
        }

        /// <summary>
        /// The users whose memberOf names the group; none for an unknown group.
        /// </summary>
        public static List<ADUser> GetUsersFromGroup(string groupName)
        {
            List<ADUser> users = new List<ADUser>();
            // A cn is not unique across the directory, so several groups may match. The users of
            // each are appended, so a user in two matching groups appears twice.
            foreach (ADGroup group in FindGroups(string.Format("(&(objectClass=group)(cn={0}))", ADHelpers.EscapeLdapFilterValue(groupName))))
            {
                using (DirectoryEntry entry = ADHelpers.GetServiceAccountEntry())
                using (DirectorySearcher search = new DirectorySearcher(entry, string.Format("(&(objectClass=user)(memberOf={0}))", ADHelpers.EscapeLdapFilterValue(group.DistinguishedName))))
                {
                    // The memberOf filter only matches direct members; users who belong through a
                    // nested group are not returned.
                    foreach (SearchResult result in search.FindAll())
                    {
                        ADUser user = new ADUser();
                        user.Populate(result);
                        users.Add(user);
                    }
                }
            }
            return users;
        }

        private static List<ADGroup> FindGroups(string filter)
        {
            List<ADGroup> groups = new List<ADGroup>();
            using (DirectoryEntry entry = ADHelpers.GetServiceAccountEntry())
            using (DirectorySearcher search = new DirectorySearcher(entry, filter))
            {
                // Only the two properties an ADGroup needs are loaded.
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("distinguishedName");
                foreach (SearchResult result in search.FindAll())
                {
                    ADGroup group = new ADGroup();
                    group.Name = ADHelpers.GetPropertyFromResult(result, "cn");
                    group.DistinguishedName = ADHelpers.GetPropertyFromResult(result, "distinguishedName");
                    groups.Add(group);
                }
            }
            return groups;
        }
    }
}
