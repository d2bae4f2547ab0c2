/*
 * Runs the role provider and the directory helpers against a seeded directory server, so every
 * expected name, count and attribute value here comes from that seed data. Role reads, membership
 * checks and searches are checked first, and the provider's write calls are then shown to leave
 * the directory unchanged. The profile tests cover four areas: single attribute lookup, conversion
 * of directory values into dates and a property bag, filtering by name pattern and by inactivity,
 * and writing then restoring attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalyst.SharePoint.ActiveDirectory;
using Catalyst.SharePoint.Authorization;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>Against the seeded slapd that .ci/run starts (stubs/ActiveDirectory).</summary>
    public class ActiveDirectoryTests
    {
        [Fact]
        public void RoleProviderAnswersFromTheDirectoryGroups()
        {
            ActiveDirectoryRoleProvider provider = new ActiveDirectoryRoleProvider();

            Assert.Equal(new[] { "Consultants", "Developers", "Managers" }, provider.GetAllRoles().OrderBy(r => r));
            Assert.Equal(new[] { "Consultants", "Developers" }, provider.GetRolesForUser("jsmith").OrderBy(r => r));
            Assert.Empty(provider.GetRolesForUser("nobody"));
            Assert.Equal(new[] { "jsmith", "mjones" }, provider.GetUsersInRole("Consultants").OrderBy(u => u));
            Assert.True(provider.IsUserInRole("mjones", "Consultants"));
            Assert.False(provider.IsUserInRole("mjones", "Developers"));
            // User names in membership checks match case-sensitively, while RoleExists further
            // down accepts a role name in another case.
            Assert.False(provider.IsUserInRole("MJones", "Consultants"));
            // The search text matches part of a user name, and only one member of the group
            // contains it.
            Assert.Equal(new[] { "mjones" }, provider.FindUsersInRole("Consultants", "jones"));
            Assert.True(provider.RoleExists("consultants"));
            Assert.False(provider.RoleExists("Nobody"));

            // None of these writes take effect: the created role does not appear, the added
            // membership does not hold, and deletion reports false.
            provider.CreateRole("Nobody");
            provider.AddUsersToRoles(new[] { "jsmith" }, new[] { "Managers" });
            Assert.False(provider.DeleteRole("Managers", false));
            Assert.False(provider.RoleExists("Nobody"));
            Assert.False(provider.IsUserInRole("jsmith", "Managers"));
        }

        [Fact]
        public void PropertyLookupGivesTheValueOrUserNotFound()
        {
            Assert.Equal("jsmith@example.com", ADHelpers.GetPropertyFromOtherProperty("samaccountname", "jsmith", "mail"));
            Assert.Equal("User not found.", ADHelpers.GetPropertyFromOtherProperty("samaccountname", "nobody", "mail"));
            // A wildcard as the search value does not match every account; it gets the same
            // not-found text as an unknown name.
            Assert.Equal("User not found.", ADHelpers.GetPropertyFromOtherProperty("samaccountname", "*", "mail"));
        }

        [Fact]
        public void PopulateConvertsTheDirectoryValues()
        {
            ADUser user = ADHelpers.GetProfiles("jsmith", null).Single();

            Assert.Equal("jsmith", user.UserName);
            Assert.Equal(new DateTime(2026, 11, 30, 8, 15, 0), user.LastUpdatedDate);
            // The activity time is converted with ToUniversalTime before it is compared with a UTC
            // value, so the check does not depend on the test host's local time zone.
            Assert.Equal(new DateTime(2026, 12, 10, 8, 0, 0, DateTimeKind.Utc), user.LastActivityDate.ToUniversalTime());
            Assert.Equal("John Smith", user.Properties["displayname"]);
            // Group membership comes back as one string holding the group's distinguished name.
            Assert.Equal("cn=Consultants,cn=Users,dc=example,dc=com", user.Properties["memberof"]);
        }

        [Fact]
        public void ProfilesFilterByNameAndInactivity()
        {
            Assert.Equal(new[] { "bwhite", "jsmith", "mjones" }, ADHelpers.GetProfiles(string.Empty, null).Select(u => u.UserName).OrderBy(u => u));
            // A leading percent sign acts as a wildcard for the start of the name; without it the
            // whole name must match, so a bare surname finds nobody.
            Assert.Equal(new[] { "mjones" }, ADHelpers.GetProfiles("%jones", null).Select(u => u.UserName));
            Assert.Empty(ADHelpers.GetProfiles("jones", null));
            // With a cut-off date, only users whose last activity lies before it are returned. The
            // counts below agree: one user before the earlier cut-off and all three before the
            // later one.
            Assert.Equal(new[] { "mjones" }, ADHelpers.GetProfiles(string.Empty, new DateTime(2020, 1, 1)).Select(u => u.UserName));
            Assert.Equal(new[] { "jsmith", "mjones" }, ADHelpers.GetProfiles(string.Empty, new DateTime(2026, 12, 12)).Select(u => u.UserName).OrderBy(u => u));
            Assert.Equal(1, ADHelpers.GetNumberOfInactiveProfilesSince(new DateTime(2020, 1, 1)));
            Assert.Equal(3, ADHelpers.GetNumberOfInactiveProfilesSince(new DateTime(2026, 12, 18)));
        }

        [Fact]
        public void SetPropertiesWritesAndClearsAttributes()
        {
            // The finally block puts the seeded phone number back and clears the title, so a
            // failing assertion does not leave changed data for other tests against the same
            // directory.
            try
            {
                ADHelpers.SetProperties("bwhite", new Dictionary<string, string> { { "telephoneNumber", "+1 555 0199" }, { "title", "Manager" } });
                Assert.Equal("+1 555 0199", ADHelpers.GetPropertyFromOtherProperty("samaccountname", "bwhite", "telephoneNumber"));
                Assert.Equal("Manager", ADHelpers.GetPropertyFromOtherProperty("samaccountname", "bwhite", "title"));

                // An empty string removes the attribute instead of storing an empty value.
                ADHelpers.SetProperties("bwhite", new Dictionary<string, string> { { "title", string.Empty } });
                Assert.False(ADHelpers.GetProfiles("bwhite", null).Single().Properties.ContainsKey("title"));
            }
            finally
            {
                ADHelpers.SetProperties("bwhite", new Dictionary<string, string> { { "telephoneNumber", "+1 555 0103" }, { "title", string.Empty } });
            }
            // An unknown account name makes SetProperties throw ArgumentException instead of
            // writing nothing.
            Assert.Throws<ArgumentException>(() => ADHelpers.SetProperties("nobody", new Dictionary<string, string> { { "title", "x" } }));
        }
    }
}
