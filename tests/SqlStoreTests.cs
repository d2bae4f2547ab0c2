/*
 * Tests the role and membership providers in process, without HTTP. NewRequest sets a bare
 * HttpContext for the site address; some tests clear it instead, to check behaviour outside a
 * request. HybridRoller is checked against both SQL roles and directory groups along with its
 * group cache. Both HybridRoleProvider types are checked in SQL and site-group modes, and
 * SqlMembershipProvider is checked on password validation and duplicate names. Role and user names
 * get random suffixes so runs do not collide.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using Catalyst.SharePoint.Authorization;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>Against the PostgreSQL stand-in for SQL Server that .ci/run creates (stubs/SqlServer).</summary>
    public class SqlStoreTests
    {
        private static string NewName(string prefix)
        {
            // Appends the first eight hex characters of a new GUID, as in "client3f2a9c1b".
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        internal static void NewRequest()
        {
            // The request address matters because the roller's cache key is built from it; see the
            // HttpRuntime.Cache key read below.
            HttpContext.Current = new HttpContext(new HttpRequest(string.Empty, "http://127.0.0.1:8080/", string.Empty), new HttpResponse(TextWriter.Null));
        }

        [Fact]
        public void HybridRollerKeepsSqlRolesAndFallsBackToDirectoryGroups()
        {
            NewRequest();
            HybridRoller roller = new HybridRoller();
            roller.Initialize("HybridRoller", new NameValueCollection());
            string role = NewName("Clients");
            string user = NewName("client");

            roller.CreateRole(role);
            Assert.True(roller.RoleExists(role));
            roller.AddUsersToRoles(new[] { user }, new[] { role });
            Assert.True(roller.IsUserInRole(user, role));
            Assert.Equal(new[] { role }, roller.GetRolesForUser(user));
            Assert.Equal(new[] { user }, roller.GetUsersInRole(role));
            // The pattern is matched SQL LIKE style: the prefix plus two suffix characters, then
            // %, as in "client3f%".
            Assert.Equal(new[] { user }, roller.FindUsersInRole(role, user.Substring(0, 8) + "%"));
            Assert.Contains(role, roller.GetAllRoles());
            // GetAllRoles also returns directory groups such as Consultants beside the SQL roles.
            Assert.Contains("Consultants", roller.GetAllRoles());

            roller.RemoveUsersFromRoles(new[] { user }, new[] { role });
            Assert.False(roller.IsUserInRole(user, role));
            // The delete succeeds because the member was removed first.
            Assert.True(roller.DeleteRole(role, true));
            Assert.False(roller.RoleExists(role));

            // SQL has no answer for a directory account: its groups answer, and are cached.
            Assert.Equal(new[] { "Consultants", "Developers" }, roller.GetRolesForUser("jsmith").OrderBy(r => r));
            Assert.True(roller.IsUserInRole("jsmith", "Developers"));
            Assert.False(roller.IsUserInRole("mjones", "Developers"));
            Assert.Equal(new[] { "jsmith", "mjones" }, roller.GetUsersInRole("Consultants").OrderBy(u => u));
            Assert.True(roller.RoleExists("Managers"));
            // The roller keeps its directory group cache in HttpRuntime.Cache under a key made
            // from the request's host, and the cache must give the same answers.
            ADGroupCache cache = (ADGroupCache)HttpRuntime.Cache["HybridRoller_http://127.0.0.1:8080_Cache"];
            Assert.Equal(new[] { "Consultants", "Developers" }, cache.GetRolesForUser("jsmith").OrderBy(r => r));
            Assert.False(cache.IsUserInRole("mjones", "Developers"));
        }

        [Fact]
        public void HybridRollerPassesOnErrorsAndAnswersFalseOutsideARequest()
        {
            // With no request, GetRolesForUser must throw, while IsUserInRole answers false.
            HttpContext.Current = null;
            HybridRoller roller = new HybridRoller();
            roller.Initialize("HybridRoller", new NameValueCollection());

            Assert.ThrowsAny<Exception>(() => roller.GetRolesForUser("jsmith"));
            Assert.False(roller.IsUserInRole("jsmith", "Developers"));
        }

        /// <summary>Authorization's public HybridRoleProvider and Authentication's internal one from another version.</summary>
        private static RoleProvider[] RoleProviders()
        {
            // The second provider type is internal, so it is made through Activator with nonPublic
            // set to true. Both are initialized under the same name.
            RoleProvider[] providers = { new HybridRoleProvider(), (RoleProvider)Activator.CreateInstance(typeof(Catalyst.SharePoint.Authentication.HybridProvider).Assembly.GetType("Catalyst.SharePoint.Authentication.HybridRoleProvider"), true) };
            foreach (RoleProvider provider in providers)
                provider.Initialize("HybridRoleProvider", new NameValueCollection());
            return providers;
        }

        [Fact]
        public void HybridRoleProvidersUseTheSqlStoreWhenSharePointIsOff()
        {
            // No request means the SQL store serves the roles.
            HttpContext.Current = null;
            foreach (RoleProvider provider in RoleProviders())
            {
                string role = NewName("Project");
                string user = NewName("member");

                provider.CreateRole(role);
                provider.AddUsersToRoles(new[] { user }, new[] { role });
                Assert.True(provider.RoleExists(role));
                Assert.True(provider.IsUserInRole(user, role));
                Assert.Equal(new[] { role }, provider.GetRolesForUser(user));
                Assert.Equal(new[] { user }, provider.GetUsersInRole(role));
                Assert.Equal(new[] { user }, provider.FindUsersInRole(role, user));
                Assert.Contains(role, provider.GetAllRoles());
                // With throwOnPopulatedRole true, deleting a role that still has a member throws;
                // once the member is removed, the delete succeeds.
                Assert.Throws<System.Configuration.Provider.ProviderException>(() => provider.DeleteRole(role, true));
                provider.RemoveUsersFromRoles(new[] { user }, new[] { role });
                Assert.True(provider.DeleteRole(role, true));
                Assert.False(provider.RoleExists(role));
            }
        }

        [Fact]
        public void HybridRoleProvidersInSiteGroupModeAnswerUnknownGroupsAndUsersWithoutThrowing()
        {
            // A fresh farm supplies the site groups that this mode reads.
            TestFarm.NewFarm();
            NewRequest();
            foreach (RoleProvider provider in RoleProviders())
            {
                // UseSharePointForRoleProvider true: the site's groups serve the roles.
                provider.GetType().GetField("_trueForSQLFalseForSharePoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(provider, false);

                // Unknown groups give false or empty answers, and adding or removing with an
                // unknown group must pass without an exception.
                Assert.False(provider.RoleExists("No Such Group"));
                Assert.True(provider.RoleExists("Everyone"));
                Assert.False(provider.IsUserInRole("nobody", "No Such Group"));
                Assert.Empty(provider.GetUsersInRole("No Such Group"));
                Assert.False(provider.DeleteRole("No Such Group", true));
                provider.AddUsersToRoles(new[] { "HybridProvider:nobody" }, new[] { "No Such Group", "Clients" });
                provider.RemoveUsersFromRoles(new[] { "HybridProvider:nobody" }, new[] { "Clients" });
            }
        }

        [Fact]
        public void MembershipStoreValidatesTheRightPasswordOnly()
        {
            // The store uses the same connection string name and application name as the site.
            // With requiresQuestionAndAnswer false, the question and answer may be null.
            SqlMembershipProvider store = new SqlMembershipProvider();
            store.Initialize("HybridProvider", new NameValueCollection
            {
                { "connectionStringName", "HybridProvider_SQLServer" },
                { "applicationName", "http://127.0.0.1:8080" },
                { "requiresQuestionAndAnswer", "false" }
            });
            string user = NewName("client");
            MembershipCreateStatus status;

            MembershipUser created = store.CreateUser(user, "Secret-Pass1!", user + "@client.example", null, null, true, null, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            Assert.Equal(user + "@client.example", created.Email);
            Assert.True(store.ValidateUser(user, "Secret-Pass1!"));
            Assert.False(store.ValidateUser(user, "Other-Pass1!"));
            // An unknown user fails validation even with a correct-looking password.
            Assert.False(store.ValidateUser(NewName("nobody"), "Secret-Pass1!"));

            // Reusing the name gives DuplicateUserName, even with no email.
            store.CreateUser(user, "Secret-Pass1!", null, null, null, true, null, out status);
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
        }
    }
}
