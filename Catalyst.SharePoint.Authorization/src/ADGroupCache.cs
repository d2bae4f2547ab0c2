/*
 * Holds cached directory answers for role lookups in three maps and a group list: user to roles,
 * role to users, and user-role pairs to a yes/no result. A lookup returns null, false or an empty
 * list when nothing is stored, and HybridRoller treats that as a miss and fills the entry from the
 * directory. The Get methods insert and return the stored list itself, so edits to a returned list
 * change the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catalyst.SharePoint.Authorization
{
    /// <summary>
    /// Per-application store of directory lookups, kept as one object in the ASP.NET cache; callers
    /// change it in place, and its expiry is not refreshed.
    /// </summary>
    public class ADGroupCache
    {
        /// <summary>
        /// The Cache methods keep the caller's list as given, so later changes to that list show up
        /// here.
        /// </summary>
        private Dictionary<string, List<string>> _userRoles = new Dictionary<string, List<string>>();
        private Dictionary<string, List<string>> _roleUsers = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by "length:user_role": the user name's length keeps "a_b"+"c" and "a"+"b_c" apart.
        /// </summary>
        private Dictionary<string, bool> _userIsInRole = new Dictionary<string, bool>();

        public List<string> AllGroups { get; set; }

        public ADGroupCache()
        {
            AllGroups = new List<string>();
        }

        public void CacheUserRoles(string userName, List<string> roles)
        {
            if (_userRoles.ContainsKey(userName))
            {
                _userRoles[userName] = roles;
            }
            else
            {
                _userRoles.Add(userName, roles);
            }
        }

        public void CacheRoleUsers(string roleName, List<string> users)
        {
            if (_roleUsers.ContainsKey(roleName))
            {
                _roleUsers[roleName] = users;
            }
            else
            {
                _roleUsers.Add(roleName, users);
            }
        }

        public void CacheUserIsInRole(string userName, string roleName, bool userIsInRole)
        {
            // For user "ab" and role "c" the key is "2:ab_c".
            string key = string.Format("{0}:{1}_{2}", userName.Length, userName, roleName);

            if (_userIsInRole.ContainsKey(key))
            {
                _userIsInRole[key] = userIsInRole;
            }
            else
            {
               _userIsInRole.Add(key, userIsInRole);
            }
        }

        public bool? RoleContainsUser(string roleName, string userName)
        {
            // Null means the role's members were never loaded. Once GetUsersInRole has added an
            // empty entry, the answer becomes false instead.
            if (!_roleUsers.ContainsKey(roleName)) return null;

            return (_roleUsers[roleName].Contains(userName));
        }

        public bool RoleExists(string roleName)
        {
            // List.Contains uses default string equality, so the match is case-sensitive.
            return AllGroups.Contains(roleName);
        }

        public bool? IsUserInRole(string userName, string roleName)
        {
            string key = string.Format("{0}:{1}_{2}", userName.Length, userName, roleName);

            if (_userIsInRole.ContainsKey(key))
            {
                return (_userIsInRole[key]);
            }
            else
            {
                return null;
            }
        }

        public List<string> GetRolesForUser(string userName)
        {
            // A missing user gets an empty list stored, so a caller cannot tell an unloaded user
            // from one with no roles.
            if (!_userRoles.ContainsKey(userName)) _userRoles.Add(userName, new List<string>());

            return _userRoles[userName];
        }

        public List<string> GetUsersInRole(string roleName)
        {
            // Like GetRolesForUser, this inserts an empty entry on a miss, which also changes what
            // RoleContainsUser returns for this role.
            if (!_roleUsers.ContainsKey(roleName)) _roleUsers.Add(roleName, new List<string>());

            return _roleUsers[roleName];
        }
    }
}
