/*
 * Checks the in-memory group cache through its public calls. A fresh cache answers membership
 * questions it has no data for with null; once a list or a single answer is stored, it answers
 * true or false, and a later store replaces an earlier one. The second test shows three more
 * rules: reading a user's roles before any are stored gives an empty list, an unknown role gives
 * an empty list or null, and group names match case-sensitively.
 */
using System.Collections.Generic;
using Catalyst.SharePoint.Authorization;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    public class ADGroupCacheTests
    {
        [Fact]
        public void UnknownAnswersAreNullAndCachedNegativesAreFalse()
        {
            ADGroupCache cache = new ADGroupCache();

            Assert.Null(cache.RoleContainsUser("Consultants", "jsmith"));
            // An empty list still counts as a stored answer, so the earlier null becomes false
            // instead of staying unknown.
            cache.CacheRoleUsers("Consultants", new List<string>());
            Assert.False(cache.RoleContainsUser("Consultants", "jsmith"));
            cache.CacheRoleUsers("Consultants", new List<string> { "jsmith" });
            Assert.True(cache.RoleContainsUser("Consultants", "jsmith"));
            Assert.Equal(new[] { "jsmith" }, cache.GetUsersInRole("Consultants"));

            Assert.Null(cache.IsUserInRole("jsmith", "Managers"));
            cache.CacheUserIsInRole("jsmith", "Managers", false);
            Assert.False(cache.IsUserInRole("jsmith", "Managers"));
            cache.CacheUserIsInRole("jsmith", "Managers", true);
            Assert.True(cache.IsUserInRole("jsmith", "Managers"));
        }

        [Fact]
        public void ReadingRolesCreatesAnEmptyEntryAndGroupsMatchExactly()
        {
            ADGroupCache cache = new ADGroupCache();

            Assert.Empty(cache.GetRolesForUser("jsmith"));
            cache.CacheUserRoles("jsmith", new List<string> { "Developers" });
            Assert.Equal(new[] { "Developers" }, cache.GetRolesForUser("jsmith"));
            Assert.Empty(cache.GetUsersInRole("Nobody"));
            Assert.Null(cache.RoleContainsUser("Other", "jsmith"));

            cache.AllGroups = new List<string> { "Consultants" };
            Assert.True(cache.RoleExists("Consultants"));
            Assert.False(cache.RoleExists("consultants"));
        }
    }
}
