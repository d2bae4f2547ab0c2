/*
 * Combines a SQL role store with directory groups. GetAllRoles merges both sources, while the
 * other queries ask the SqlRoleProvider first and fall back to the directory only when SQL returns
 * nothing or false. Directory answers are kept in one ADGroupCache per application name in the
 * ASP.NET cache; they are loaded on a miss and then changed in place until the entry expires.
 * Creating, deleting and assigning roles touch only the SQL store. Initialize must run before the
 * SQL-backed calls, since it sets up the SQL provider.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Catalyst.SharePoint.ActiveDirectory;
using System.Web.Security;
using System.Collections.Specialized;
using System.Web;

namespace Catalyst.SharePoint.Authorization
{
    [Serializable]
    public class HybridRoller : RoleProvider
    {
        private SqlRoleProvider _sqlRoleProvider = new SqlRoleProvider();

        private ActiveDirectoryRoleProvider _adRoleProvider = new ActiveDirectoryRoleProvider();

        public HybridRoller() { }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            NameValueCollection sqlSettings = new NameValueCollection();
            // The SQL provider takes its application name from appSettings and uses the connection
            // string named HybridProvider_SQLServer. The config passed in goes only to the base
            // class.
            sqlSettings.Add("applicationName", ConfigurationManager.AppSettings["HybridProvider_ApplicationName"]);
            sqlSettings.Add("connectionStringName", "HybridProvider_SQLServer");

            _sqlRoleProvider.Initialize(name, sqlSettings);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            _sqlRoleProvider.AddUsersToRoles(usernames, roleNames);
        }

        public override string ApplicationName
        {
            get
            {
                return ConfigurationManager.AppSettings["HybridProvider_ApplicationName"];
            }
            // Assignments are ignored, so the getter's appSettings value is what callers see.
            set {}
        }

        public override void CreateRole(string roleName)
        {
            _sqlRoleProvider.CreateRole(roleName);
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            return _sqlRoleProvider.DeleteRole(roleName, throwOnPopulatedRole);
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            try
            {
                string[] users = _sqlRoleProvider.FindUsersInRole(roleName, usernameToMatch);

                if (users.Length == 0)
                {
                    ADGroupCache cache = GetCache();

                    // RoleContainsUser serves only as a test of whether the role's members were
                    // loaded, since usernameToMatch is a substring rather than a full name.
                    if (!cache.RoleContainsUser(roleName, usernameToMatch).HasValue)
                    {
                        // The full member list is cached and the filter below runs on each call.
                        // For members "user1", "user2" and "admin1" and usernameToMatch "user",
                        // the result is "user1" and "user2".
                        cache.CacheRoleUsers(roleName, new List<string>(_adRoleProvider.GetUsersInRole(roleName)));
                        SetCache(cache);
                    }

                    List<string> filteredUsers = new List<string>();

                    foreach (string user in cache.GetUsersInRole(roleName))
                    {
                        if (user.Contains(usernameToMatch)) filteredUsers.Add(user);
                    }

                    return filteredUsers.ToArray();
                }
                else
                {
                    return users;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - FindUsersInRole", ex.ToString());
                // Failures are logged to the event log and passed on: callers expect an array.
                throw;
            }
        }

        public override string[] GetAllRoles()
        {
            try
            {
                List<string> allGroups = new List<string>(_sqlRoleProvider.GetAllRoles());

                ADGroupCache cache = GetCache();

                // An empty list counts as not loaded, so the directory groups are fetched once per
                // cache entry unless the directory returns none.
                if (cache.AllGroups.Count == 0)
                {
                    cache.AllGroups = new List<string>(_adRoleProvider.GetAllRoles());
                    SetCache(cache);
                }

                // SQL roles come first and directory groups follow, so a name found in both
                // appears twice.
                allGroups.AddRange(cache.AllGroups);

                return allGroups.ToArray();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - GetAllRoles", ex.ToString());
                throw;
            }
        }

        public override string[] GetRolesForUser(string username)
        {
            try
            {
                string[] roles = _sqlRoleProvider.GetRolesForUser(username);

                if (roles.Length == 0)
                {
                    ADGroupCache cache = GetCache();

                    // An empty list counts as a miss, so a user with no directory groups is looked
                    // up again on each call.
                    if (cache.GetRolesForUser(username).Count == 0)
                    {
                        cache.CacheUserRoles(username, new List<string>(_adRoleProvider.GetRolesForUser(username)));
                        SetCache(cache);
                    }

                    return cache.GetRolesForUser(username).ToArray();
                }
                else 
                { 
                    return roles; 
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - GetRolesForUser", ex.ToString());
                throw;
            }
        }

        public override string[] GetUsersInRole(string roleName)
        {
            try
            {
                string[] users = _sqlRoleProvider.GetUsersInRole(roleName);

                if (users.Length == 0)
                {
                    ADGroupCache cache = GetCache();

                    if (cache.GetUsersInRole(roleName).Count == 0)
                    {
                        cache.CacheRoleUsers(roleName, new List<string>(_adRoleProvider.GetUsersInRole(roleName)));
                        SetCache(cache);
                    }

                    return cache.GetUsersInRole(roleName).ToArray();
                }
                else
                {
                    return users;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - GetUsersInRole", ex.ToString());
                throw;
            }
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            try
            {
                // A SQL match is final, and the directory is consulted only when SQL says no.
                bool result = _sqlRoleProvider.IsUserInRole(username, roleName);

                if (!result)
                {
                    ADGroupCache cache = GetCache();

                    bool? exists = cache.IsUserInRole(username, roleName);

                    if (exists.HasValue)
                    {
                        return exists.Value;
                    }
                    else
                    {
                        // Both true and false are cached, so the next call for this pair is
                        // answered from the cache.
                        cache.CacheUserIsInRole(username, roleName, _adRoleProvider.IsUserInRole(username, roleName));
                        SetCache(cache);

                        return cache.IsUserInRole(username, roleName).Value;
                    }
                }
                else
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - IsUserInRole", ex.ToString());
                // Unlike the array methods, this one logs a failure and reports the user as not in
                // the role.
                return false;
            }
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            _sqlRoleProvider.RemoveUsersFromRoles(usernames, roleNames);
        }

        public override bool RoleExists(string roleName)
        {
            try
            {
                bool result = _sqlRoleProvider.RoleExists(roleName);

                if (!result)
                {
                    ADGroupCache cache = GetCache();

                    if (cache.AllGroups.Count == 0)
                    {
                        cache.AllGroups = new List<string>(_adRoleProvider.GetAllRoles());
                        SetCache(cache);
                    }

                    // This check is case-sensitive, so the name must match a directory group
                    // exactly.
                    return cache.RoleExists(roleName);
                }
                else
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("HybridRoller - RoleExists", ex.ToString());
                // Failures are logged and reported as no such role.
                return false;
            }
        }

        private ADGroupCache GetCache()
        {
            string cacheName = GetCacheName();

            if (HttpContext.Current.Cache[cacheName] == null)
            {
                // The entry gets an absolute expiry set the configured number of hours from now
                // and no sliding expiry, so reads do not extend it.
                HttpContext.Current.Cache.Add(cacheName, new ADGroupCache(), null, DateTime.Now.AddHours(GetExpirationHours()), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            
            return (ADGroupCache)HttpContext.Current.Cache[cacheName];
        }

        private void SetCache(ADGroupCache cache)
        {
            string cacheName = GetCacheName();

            // The cached object was changed in place: it is stored again only when it has gone,
            // since a new entry would restart the expiry window and keep stale answers alive.
            if (HttpContext.Current.Cache[cacheName] == null)
                HttpContext.Current.Cache.Add(cacheName, cache, null, DateTime.Now.AddHours(GetExpirationHours()), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
        }

        private int GetExpirationHours()
        {
            // Convert.ToInt32 returns 0 when the setting is missing.
            return Convert.ToInt32(ConfigurationManager.AppSettings["HybridProvider_RollerExpirationHours"]);
        }

        private string GetCacheName()
        {
            // With the application name "Portal" the key is "HybridRoller_Portal_Cache", so each
            // application name has its own cache.
            return string.Format("HybridRoller_{0}_Cache", ConfigurationManager.AppSettings["HybridProvider_ApplicationName"]);
        }
    }
}
