/*
 * Tests HybridProvider as ProviderHelpers.NewProvider builds it, against a directory that holds
 * bwhite, jsmith and mjones and a SQL store to which each test adds a new account through
 * NewClient. Validation, email lookup and listing are checked in both stores, while password
 * change, reset, update and deletion are checked on SQL accounts. In GetAllUsers the ProviderType
 * alias selects Internal for directory users, External for SQL users, or Both.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Security;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Utilities;
using Xunit;
using ProviderType = Catalyst.SharePoint.Authentication.HybridProvider.ProviderType;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>HybridProvider as the screens make it (ProviderHelpers.NewProvider), on slapd and PostgreSQL.</summary>
    public class HybridProviderTests
    {
        /// <summary>A new SQL account with password "Secret-Pass1!" and answer "blue".</summary>
        public static string NewClient(HybridProvider provider)
        {
            // Eight hex characters of a new Guid make the name unique per call; the null argument
            // is the provider user key.
            string name = "client" + Guid.NewGuid().ToString("N").Substring(0, 8);
            MembershipCreateStatus status;
            provider.CreateUser(name, "Secret-Pass1!", name + "@client.example", "Colour?", "blue", true, null, out status);
            // Any other create status fails the calling test here, before it uses the name.
            Assert.Equal(MembershipCreateStatus.Success, status);
            return name;
        }

        [Fact]
        public void ValidateUserAcceptsOnlyTheRightPasswordInEitherStore()
        {
            HybridProvider provider = ProviderHelpers.NewProvider();
            string client = NewClient(provider);

            Assert.True(provider.ValidateUser(client, "Secret-Pass1!"));
            Assert.False(provider.ValidateUser(client, "Wrong-Pass1!"));
            // An empty password is refused in both stores, as are another user's password and an
            // unknown name.
            Assert.False(provider.ValidateUser(client, string.Empty));
            Assert.True(provider.ValidateUser("jsmith", "jsmith-Pass1!"));
            Assert.False(provider.ValidateUser("jsmith", "mjones-Pass1!"));
            Assert.False(provider.ValidateUser("jsmith", string.Empty));
            Assert.False(provider.ValidateUser("nobody", "jsmith-Pass1!"));
        }

        [Fact]
        public void UsersAreListedByStore()
        {
            HybridProvider provider = ProviderHelpers.NewProvider();
            string client = NewClient(provider);

            // The list is sorted before the sequence comparison, so Internal must hold exactly
            // these three names and no SQL client.
            Assert.Equal(new[] { "bwhite", "jsmith", "mjones" }, provider.GetAllUsers(ProviderType.Internal).Cast<MembershipUser>().Select(u => u.UserName).OrderBy(u => u));
            Assert.NotNull(provider.GetAllUsers(ProviderType.External)[client]);
            Assert.Null(provider.GetAllUsers(ProviderType.External)["jsmith"]);
            MembershipUserCollection both = provider.GetAllUsers(ProviderType.Both);
            Assert.NotNull(both[client]);
            // The Both listing takes jsmith's email from the directory.
            Assert.Equal("jsmith@example.com", both["jsmith"].Email);

            Assert.True(provider.IsSQLUser(client));
            Assert.False(provider.IsSQLUser("jsmith"));
            // Strips either the domain before the backslash or the "HybridProvider:" prefix,
            // leaving the bare name.
            Assert.Equal("jsmith", HybridProvider.GetDomainlessLoginName(@"EXAMPLE\jsmith"));
            Assert.Equal(client, HybridProvider.GetDomainlessLoginName("HybridProvider:" + client));
        }

        [Fact]
        public void UsersAreFoundByEmailInEitherStore()
        {
            HybridProvider provider = ProviderHelpers.NewProvider();
            string client = NewClient(provider);

            Assert.Equal(client, provider.GetUserNameByEmail(client + "@client.example"));
            Assert.Equal("mjones", provider.GetUserNameByEmail("mjones@example.com"));
            Assert.Null(provider.GetUserNameByEmail("nobody@example.com"));
            // ProviderHelpers.GetUserFromEmail returns the user object for either store, or null
            // when no one has the address.
            Assert.Equal(client, ProviderHelpers.GetUserFromEmail(client + "@client.example").UserName);
            Assert.Equal("mjones", ProviderHelpers.GetUserFromEmail("mjones@example.com").UserName);
            Assert.Null(ProviderHelpers.GetUserFromEmail("nobody@example.com"));
        }

        [Fact]
        public void SqlAccountsChangeTheirPasswordsEmailAndGo()
        {
            HybridProvider provider = ProviderHelpers.NewProvider();
            string client = NewClient(provider);

            Assert.True(provider.ChangePassword(client, "Secret-Pass1!", "Changed-Pass2!"));
            Assert.True(provider.ValidateUser(client, "Changed-Pass2!"));
            // Once changed, the old password no longer matches, so ChangePassword returns false
            // instead of throwing.
            Assert.False(provider.ChangePassword(client, "Secret-Pass1!", "Other-Pass3!"));

            // The reset needs the answer NewClient set; a wrong answer throws
            // MembershipPasswordException.
            string generated = provider.ResetPassword(client, "blue");
            Assert.True(provider.ValidateUser(client, generated));
            Assert.Throws<MembershipPasswordException>(() => provider.ResetPassword(client, "red"));

            // ResetNewPassword sets a chosen password without the answer, and the generated one
            // stops working; an unknown name throws ProviderException.
            provider.ResetNewPassword(client, "Chosen-Pass4!");
            Assert.True(provider.ValidateUser(client, "Chosen-Pass4!"));
            Assert.False(provider.ValidateUser(client, generated));
            Assert.Throws<System.Configuration.Provider.ProviderException>(() => provider.ResetNewPassword("nobody" + client, "Chosen-Pass4!"));

            MembershipUser user = provider.GetUser(client, false);
            user.Email = "moved@client.example";
            // UpdateUser saves the changed email, so the lookup finds the user by the new address.
            provider.UpdateUser(user);
            Assert.Equal(client, provider.GetUserNameByEmail("moved@client.example"));

            // After deletion GetUser returns null and the last password no longer validates.
            Assert.True(provider.DeleteUser(client, true));
            Assert.Null(provider.GetUser(client, false));
            Assert.False(provider.ValidateUser(client, "Chosen-Pass4!"));
        }
    }
}
