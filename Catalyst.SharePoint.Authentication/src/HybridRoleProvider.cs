/*
 * Acts as an ASP.NET role provider that routes each call either to a SQL role store or to the site
 * groups of the current SharePoint web. The choice is made once in Initialize from the
 * UseSharePointForRoleProvider setting. Every public operation checks the same flag and either
 * forwards unchanged to the embedded SqlRoleProvider or maps roles to site groups and users to
 * site users. Initialize must run first, since it configures the SQL provider and reads the flag.
 * The SharePoint branches work on SPContext.Current.Web, so they rely on a current SharePoint
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Configuration;

namespace Catalyst.SharePoint.Authentication
{
    [Serializable]
    class HybridRoleProvider : System.Web.Security.RoleProvider
    {
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // Base initialization runs first, so the provider's own name is set before the SQL
            // provider is configured with its fixed name, the LocalSqlServer connection and the
            // configured application name.
            base.Initialize(name, config);

            System.Collections.Specialized.NameValueCollection sqlConfig = new System.Collections.Specialized.NameValueCollection();
            sqlConfig.Add("applicationName", ConfigurationManager.AppSettings["ApplicationName"]);
            sqlConfig.Add("connectionStringName", "LocalSqlServer");
            _sqlRoleProvider.Initialize("AspNetSqlRoleProvider", sqlConfig);

            // A missing setting keeps the default of true, the SQL store; true for SharePoint means
            // false for SQL. A value that is not "true" or "false" makes Convert.ToBoolean throw
            // and stops initialization.
            if (ConfigurationManager.AppSettings["UseSharePointForRoleProvider"] != null)
                _trueForSQLFalseForSharePoint = !Convert.ToBoolean(ConfigurationManager.AppSettings["UseSharePointForRoleProvider"]);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            if (_trueForSQLFalseForSharePoint)
                _sqlRoleProvider.AddUsersToRoles(usernames, roleNames);
            else
            {
                SPWeb web = SPContext.Current.Web;

                // Roles that match no site group and names that match no site user are skipped
                // without error, and each group is saved once, after all its users are added.
                foreach (string roleName in roleNames)
                {
                    SPGroup group = FindGroup(web, roleName);
                    if (group != null)
                    {
                        foreach (string username in usernames)
                        {
                            SPUser user = FindUser(web, username);
                            // The user is added under its stored login name, e-mail, display name
                            // and notes, so the membership uses SharePoint's own spelling rather
                            // than the caller's.
                            if (user != null)
                                group.Users.Add(user.LoginName, user.Email, user.Name, user.Notes);
                        }
                        // Each group is saved separately, so an exception on a later role leaves
                        // the groups saved before it already updated.
                        group.Update();
                    }
                }
            }
        }

        public override string ApplicationName
        {
            get
            {
                // The setter discards assignments, so the name is always the ApplicationName
                // setting, the same value handed to the SQL provider.
                return ConfigurationManager.AppSettings["ApplicationName"];
            }
            set
            {
            }
        }

        public override void CreateRole(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
                _sqlRoleProvider.CreateRole(roleName);
            else
            {
                SPWeb web = SPContext.Current.Web;
                // The current user becomes both the owner and the default member of the new site
                // group.
                web.SiteGroups.Add(roleName, web.CurrentUser, web.CurrentUser, "This group was created via HybridRoleProvider.");
                web.Update();
            }
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.DeleteRole(roleName, throwOnPopulatedRole);
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    // A populated group is removed anyway when throwOnPopulatedRole is false, and
                    // an unknown group returns false rather than throwing.
                    if (group.Users.Count > 0 && throwOnPopulatedRole)
                        throw new Exception(string.Format("Unable to remove the {0} group becuase it is not empty.", roleName));
                    else
                    {
                        web.SiteGroups.Remove(roleName);
                        web.Update();
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.FindUsersInRole(roleName, usernameToMatch);
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                List<string> resultSet = new List<string>();
                if (group != null)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // Only a login name equal to usernameToMatch, compared ordinally and
                        // case-sensitively with no wildcard handling, is kept.
                        if (string.Equals(usernameToMatch, user.LoginName))
                            resultSet.Add(user.LoginName);
                    }
                }
                return resultSet.ToArray();
            }
        }

        public override string[] GetAllRoles()
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.GetAllRoles();
            else
            {
                List<string> resultSet = new List<string>();
                SPWeb web = SPContext.Current.Web;
                // Lists every site group of the web, including groups without members.
                foreach (SPGroup group in web.SiteGroups)
                    resultSet.Add(group.Name);

                return resultSet.ToArray();
            }
        }

        public override string[] GetRolesForUser(string username)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.GetRolesForUser(username);
            else
            {
                List<string> resultSet = new List<string>();
                SPWeb web = SPContext.Current.Web;
                foreach (SPGroup group in web.SiteGroups)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // The comparison here is case-sensitive, unlike FindUser; the break stops
                        // at the first match, so each group name is added at most once.
                        if (string.Equals(user.LoginName, username))
                        {
                            resultSet.Add(group.Name);
                            break;
                        }
                    }
                }
                return resultSet.ToArray();
            }
        }

        public override string[] GetUsersInRole(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.GetUsersInRole(roleName);
            else
            {
                List<string> resultSet = new List<string>();
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    // Returns login names as SharePoint stores them; an unknown role gives an
                    // empty array.
                    foreach (SPUser user in group.Users)
                        resultSet.Add(user.LoginName);
                }
                return resultSet.ToArray();
            }
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.IsUserInRole(username, roleName);
            else
            {
                SPWeb web = SPContext.Current.Web;
                SPGroup group = FindGroup(web, roleName);
                if (group != null)
                {
                    foreach (SPUser user in group.Users)
                    {
                        // Uses a case-sensitive ordinal match on the login name; an unknown group
                        // gives false.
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
                _sqlRoleProvider.RemoveUsersFromRoles(usernames, roleNames);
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
                            // Users are resolved through the site's user list and removed by their
                            // stored login name; unknown users and groups are skipped.
                            SPUser user = FindUser(web, username);
                            if (user != null)
                                group.Users.Remove(user.LoginName);
                        }
                        group.Update();
                    }
                }
            }
        }

        public override bool RoleExists(string roleName)
        {
            if (_trueForSQLFalseForSharePoint)
                return _sqlRoleProvider.RoleExists(roleName);
            else
            {
                SPWeb web = SPContext.Current.Web;
                // Group names match case-insensitively through FindGroup.
                return (FindGroup(web, roleName) != null);
            }
        }

        /// <summary>
        /// The site group of that name, or null: the collection's indexer throws for an unknown name.
        /// </summary>
        private static SPGroup FindGroup(SPWeb web, string roleName)
        {
            return web.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => string.Equals(g.Name, roleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first site user whose login name matches ignoring case, or null when the
        /// site has none.
        /// </summary>
        private static SPUser FindUser(SPWeb web, string username)
        {
            return web.SiteUsers.Cast<SPUser>().FirstOrDefault(u => string.Equals(u.LoginName, username, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Created with the provider but configured only by Initialize; every call in SQL mode is
        /// forwarded here.
        /// </summary>
        private SqlRoleProvider _sqlRoleProvider = new SqlRoleProvider();
        /// <summary>
        /// Stays true, meaning the SQL store, until Initialize reads a setting that says otherwise.
        /// </summary>
        private bool _trueForSQLFalseForSharePoint = true;
    }
}
