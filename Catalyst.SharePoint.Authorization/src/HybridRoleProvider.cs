/*
 * Provides ASP.NET role membership by sending each role and membership call to one of two stores,
 * chosen once at initialization: an inner SqlRoleProvider, or the site groups of the SharePoint
 * web in the current request context. Initialize must run first, because it configures the inner
 * SQL provider and sets the flag that each role method checks before anything else. In SharePoint
 * mode, roles are site groups and users are site users. The two lookup helpers match names
 * ignoring case, but checks against a group's members compare login names exactly. Changes are
 * saved by calling Update on the group or on the web.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Security;
using Microsoft.SharePoint;
using System.Collections.Specialized;

namespace Catalyst.SharePoint.Authorization
{
    [Serializable]
    public class HybridRoleProvider : RoleProvider
    {
        /// <summary>
        /// The inner provider holds the SQL store; it exists as soon as this object does but works
        /// only after Initialize hands it a configuration.
        /// </summary>
        private SqlRoleProvider _sqlRoleProvider = new SqlRoleProvider();
        /// <summary>
        /// Defaults to true, so when the app setting is absent every role call goes to SQL.
        /// </summary>
        private bool _trueForSQLFalseForSharePoint = true;

        /// <summary>
        /// The site group of that name, or null: the collection's indexer throws for an unknown name.
        /// </summary>
        private static SPGroup FindGroup(SPWeb web, string roleName)
        {
            // Scans every site group, so the result does not depend on how the caller capitalises
            // the name.
            return web.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => string.Equals(g.Name, roleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the site user whose login name matches ignoring case, or null when there is
        /// none.
        /// </summary>
        private static SPUser FindUser(SPWeb web, string username)
        {
            return web.SiteUsers.Cast<SPUser>().FirstOrDefault(u => string.Equals(u.LoginName, username, StringComparison.OrdinalIgnoreCase));
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // Initialize the SqlRoleProvider
            NameValueCollection sqlConfig = new NameValueCollection();
            // Uses the same app setting that the ApplicationName getter returns, so the SQL roles
            // and this provider report one application name.
            sqlConfig.Add("applicationName", ConfigurationManager.AppSettings["ApplicationName"]);
            sqlConfig.Add("connectionStringName", "LocalSqlServer");
            // The inner provider must be initialized here before any routed SQL call, or those
            // calls would run against an unconfigured provider.
            _sqlRoleProvider.Initialize("AspNetSqlRoleProvider", sqlConfig);

            // The flag is the setting negated: true for SharePoint means false for SQL.
            // Convert.ToBoolean throws FormatException on text other than "true" or "false" in
            // any case, so a malformed value fails initialization.
            if (ConfigurationManager.AppSettings["UseSharePointForRoleProvider"] != null)
            {
                // Example: a setting of "True" gives false, which sends every later role call to
                // SharePoint.
                _trueForSQLFalseForSharePoint = !Convert.ToBoolean(ConfigurationManager.AppSettings["UseSharePointForRoleProvider"]);
            }
        }


        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                _sqlRoleProvider.AddUsersToRoles(usernames, roleNames);
            }
            else
            {
                // SharePoint mode depends on SPContext.Current, so these branches only work inside
                // a SharePoint request.
                SPWeb web = SPContext.Current.Web;

                foreach (string roleName in roleNames)
                {
                    // Unknown role names are skipped silently instead of raising an error.
                    SPGroup group = FindGroup(web, roleName);
                    if (group != null)
                    {
                        foreach (string username in usernames)
                        {
                            // Unknown usernames are skipped too, so a partly valid list still adds
                            // the users that resolve.
                            SPUser user = FindUser(web, username);
                            if (user != null)
                            {
                                // Adds the member using the login name, email, display name and
                                // notes stored on the site user, not the caller's raw input.
                                group.Users.Add(user.LoginName, user.Email, user.Name, user.Notes);
                            }
                        }
                        // Saves once per group after all its users are added, so a group whose
                        // users all failed to resolve is still updated.
                        group.Update();
                    }
                }
            }
        }

        public override string ApplicationName
        {
            get { return ConfigurationManager.AppSettings["ApplicationName"]; }
            set { ; }
        }

        public override void CreateRole(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                _sqlRoleProvider.CreateRole(roleName);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;
                // Makes the current user both the owner and the default member of the new group,
                // then saves the web.
                web.SiteGroups.Add(roleName, web.CurrentUser, web.CurrentUser, "This group was created via HybridRoleProvider.");
                web.Update();
            }
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            bool deleteResult = false;
            if (_trueForSQLFalseForSharePoint)
            {
                deleteResult = _sqlRoleProvider.DeleteRole(roleName, throwOnPopulatedRole);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    // When the group has members and throwOnPopulatedRole is false, execution
                    // falls through and the group is removed anyway.
                    if (group.Users.Count > 0)
                    {
                        if (throwOnPopulatedRole)
                        {
                            throw new Exception(string.Format("Unable to remove the {0} group becuase it is not empty.", roleName));
                        }
                    }

                    web.SiteGroups.Remove(roleName);
                    web.Update();
                    // The result is false only when no group of that name exists.
                    deleteResult = true;
                }
            }
            return deleteResult;
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.FindUsersInRole(roleName, usernameToMatch);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                List<string> roleUsers = new List<string>();
                if (group != null)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // The comparison is exact and case-sensitive, so the result holds only
                        // login names equal to usernameToMatch, not partial matches.
                        if (string.Equals(usernameToMatch, user.LoginName))
                        {
                            roleUsers.Add(user.LoginName);
                        }
                    }
                }
                return roleUsers.ToArray();

            }

        }

        public override string[] GetAllRoles()
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.GetAllRoles();
            }
            else
            {
                List<string> groupNames = new List<string>();
                SPWeb web = SPContext.Current.Web;
                // Lists every site group of the web, whether or not it has members.
                foreach (SPGroup group in web.SiteGroups)
                {
                    groupNames.Add(group.Name);
                }
                return groupNames.ToArray();
            }

        }

        public override string[] GetRolesForUser(string username)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.GetRolesForUser(username);
            }
            else
            {
                List<string> roleNames = new List<string>();
                SPWeb web = SPContext.Current.Web;
                foreach (SPGroup group in web.SiteGroups)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // Case-sensitive, unlike FindUser, so a username that differs only in case
                        // matches no group.
                        if (string.Equals(user.LoginName, username))
                        {
                            roleNames.Add(group.Name);
                            // Stops scanning this group after the first match, so each group name
                            // is added at most once.
                            break;
                        }
                    }
                }

                return roleNames.ToArray();
            }

        }

        public override string[] GetUsersInRole(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.GetUsersInRole(roleName);
            }
            else
            {
                List<string> usernames = new List<string>();
                SPWeb web = SPContext.Current.Web;
                // A missing group gives an empty array rather than an error.
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    foreach (SPUser user in group.Users)
                    {
                        usernames.Add(user.LoginName);
                    }
                }
                return usernames.ToArray();
            }

        }

        public override bool IsUserInRole(string username, string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.IsUserInRole(username, roleName);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // Case-sensitive match against the stored login name; the group itself is
                        // found ignoring case.
                        if (string.Equals(user.LoginName, username))
                            return true;
                    }
                }
                return false;
            }
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                _sqlRoleProvider.RemoveUsersFromRoles(usernames, roleNames);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;

                foreach (string roleName in roleNames)
                {
                    SPGroup group = FindGroup(web, roleName);
                    if (group != null)
                    {
                        foreach (string username in usernames)
                        {
                            // Resolving through FindUser turns a differently cased input into the
                            // stored login name before removal.
                            SPUser user = FindUser(web, username);
                            if (user != null)
                            {
                                group.Users.Remove(user.LoginName);
                            }
                        }

                        // Saves each found group once, after all of its removals.
                        group.Update();
                    }
                }
            }
        }

        public override bool RoleExists(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
            {
                return _sqlRoleProvider.RoleExists(roleName);
            }
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                // A role exists when a site group of that name is found, ignoring case.
                return (group != null);
            }
        }


    }
}
