/*
 * Answers role questions straight from the directory group data returned by ADGroupHelpers, with
 * no caching of its own. The methods that would change roles or memberships do nothing, and
 * DeleteRole reports false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalyst.SharePoint.ActiveDirectory;

namespace Catalyst.SharePoint.Authorization
{
    public class ActiveDirectoryRoleProvider : System.Web.Security.RoleProvider
    {
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
        }

        public override string ApplicationName { get; set; }

        public override void CreateRole(string roleName)
        {
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            return false;
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            List<string> usersFound = new List<string>();

            List<ADUser> users = ADGroupHelpers.GetUsersFromGroup(roleName);

            foreach (ADUser user in users)
            {
                // Contains is an ordinal substring test, so "user" matches "user1" and "poweruser"
                // but not "User1".
                if (user.UserName.Contains(usernameToMatch)) usersFound.Add(user.UserName);
            }

            return usersFound.ToArray();
        }

        public override string[] GetAllRoles()
        {
            // ConvertAll keeps only each group's name, in the order the helper returns the groups.
            return ADGroupHelpers.GetAllGroups().ConvertAll(group => group.Name).ToArray();
        }

        public override string[] GetRolesForUser(string username)
        {
            return ADGroupHelpers.GetAllGroupsForUser(username).ConvertAll(group => group.Name).ToArray();
        }

        public override string[] GetUsersInRole(string roleName)
        {
            List<string> users = new List<string>();

            foreach (ADUser user in ADGroupHelpers.GetUsersFromGroup(roleName))
            {
                users.Add(user.UserName);
            }

            return users.ToArray();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // Each call fetches the group's whole member list and scans it in order, stopping at
            // the first match.
            List<ADUser> users = ADGroupHelpers.GetUsersFromGroup(roleName);

            foreach (ADUser user in users)
            {
                // The user name must match exactly, including case.
                if (username.Equals(user.UserName)) return true;
            }

            return false;
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
        }

        public override bool RoleExists(string roleName)
        {
            List<ADGroup> groups = ADGroupHelpers.GetAllGroups();

            foreach (ADGroup group in groups)
            {
                // Both names are lower-cased before comparing, so "Admins" and "admins" count as
                // the same role here, unlike the exact match in IsUserInRole.
                if (group.Name.ToLower().Equals(roleName.ToLower())) return true;
            }

            return false;
        }
    }
}
