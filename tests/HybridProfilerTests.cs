/*
 * Exercises HybridProfiler through ProfileHelpers against the profile properties in
 * tests/app.config, for SQL accounts made by HybridProviderTests.NewClient and directory accounts
 * such as bwhite and mjones. Values turns a raw "name=value;" string into a
 * SettingsPropertyValueCollection for one store. SetPropertyValues takes that collection with a
 * SharePoint context built from a login name, and GetPropertyValuesForUser reads it back. The
 * listing test compares the provider's totals with a direct count of aspnet_Profile taken by
 * SqlProfileCount. The last test round-trips HybridProviderSettings through XML and reads a
 * property back from web.config.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Profile;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.Profiles;
using Catalyst.SharePoint.Utilities;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>HybridProfiler as the user info page makes it, with the profile properties of tests/app.config.</summary>
    public class HybridProfilerTests
    {
        private static SettingsPropertyValueCollection Values(string raw, bool sql)
        {
            // The flag picks the store: with true only SQL properties are kept, so a directory
            // name in the string is dropped, as the telephoneNumber check below shows.
            return ProfileHelpers.BuildPropertiesFromRawString(raw, sql);
        }

        [Fact]
        public void SqlUsersKeepTheirPropertiesInTheSqlStore()
        {
            // A fresh SQL client per test, so earlier runs' data cannot collide with its name.
            string client = HybridProviderTests.NewClient(ProviderHelpers.NewProvider());
            HybridProfiler profiler = ProfileHelpers.NewProvider();

            // A directory property in the page's values is not among the SQL ones, and is left out.
            SettingsPropertyValueCollection saved = Values("DisplayName=Carla Client;Email=carla@client.example;telephoneNumber=+1 555 0100;", true);
            Assert.Null(saved["telephoneNumber"]);
            // A SQL user's login carries the "HybridProvider:" prefix; directory users are named
            // as DOMAIN\name.
            profiler.SetPropertyValues(ProfileHelpers.GetSharePointContext("HybridProvider:" + client), saved);
            Assert.Equal(typeof(Catalyst.SharePoint.Controls.StringControl), saved["DisplayName"].Property.PropertyType);
            SettingsPropertyValueCollection values = ProfileHelpers.GetPropertyValuesForUser("HybridProvider:" + client);

            Assert.Equal("Carla Client", values["DisplayName"].PropertyValue);
            Assert.Equal("carla@client.example", values["Email"].PropertyValue);
            Assert.Null(values["telephoneNumber"]);
            // Looked up by the display name "Display Name", not by the property name DisplayName.
            Assert.Equal("Carla Client", ProfileHelpers.GetPropertyValueByDisplayName(values, "Display Name"));
            Assert.Equal(typeof(Catalyst.SharePoint.Controls.StringControl), values["DisplayName"].Property.PropertyType);
        }

        [Fact]
        public void ConfiguredConnectionStringAndApplicationNameAreReplacedNotJoined()
        {
            HybridProfiler profiler = new HybridProfiler();
            // Initialize is given a connection string name and the application name "/", yet
            // ApplicationName comes out as the configured server URL, which shows the configured
            // value replaces the one passed in.
            profiler.Initialize("HybridProfiler", new System.Collections.Specialized.NameValueCollection { { "connectionStringName", "LocalSqlServer" }, { "applicationName", "/" } });

            Assert.Equal("http://127.0.0.1:8080", profiler.ApplicationName);
        }

        [Fact]
        public void DirectoryUsersReadAndWriteTheirAttributes()
        {
            HybridProfiler profiler = ProfileHelpers.NewProvider();
            // The finally block writes bwhite's telephone and an empty title back, so later runs
            // see the same directory values.
            try
            {
                profiler.SetPropertyValues(ProfileHelpers.GetSharePointContext(@"EXAMPLE\bwhite"), Values("telephoneNumber=+1 555 0177;title=Director;", false));
                SettingsPropertyValueCollection values = ProfileHelpers.GetPropertyValuesForUser(@"EXAMPLE\bwhite");

                Assert.Equal("+1 555 0177", values["telephoneNumber"].PropertyValue);
                Assert.Equal("Director", values["title"].PropertyValue);
                // DisplayName is a SQL property, so a directory user's values leave it out.
                Assert.Null(values["DisplayName"]);
                Assert.Equal("+1 555 0177", ProfileHelpers.GetPropertyValueByDisplayName(values, "Telephone"));
            }
            finally
            {
                profiler.SetPropertyValues(ProfileHelpers.GetSharePointContext(@"EXAMPLE\bwhite"), Values("telephoneNumber=+1 555 0103;title=;", false));
            }
        }

        [Fact]
        public void ListingsCountBothStores()
        {
            string client = HybridProviderTests.NewClient(ProviderHelpers.NewProvider());
            HybridProfiler profiler = ProfileHelpers.NewProvider();
            // The bare client name, without the "HybridProvider:" prefix, is used as the context
            // here.
            profiler.SetPropertyValues(ProfileHelpers.GetSharePointContext(client), Values("DisplayName=Counted;", true));
            // Counted right after the save, so it includes the profile just written.
            int sqlProfiles = new SqlProfileCount().All();

            int total;
            ProfileInfoCollection all = profiler.GetAllProfiles(ProfileAuthenticationOption.All, 0, 10, out total);
            // The total is the SQL count plus 3, one for each directory user listed in
            // HybridProviderTests.
            Assert.Equal(sqlProfiles + 3, total);
            Assert.Equal(total, all.Count);
            Assert.NotNull(all[client]);
            Assert.NotNull(all["mjones"]);

            // An exact name search returns exactly one profile and reports a total of 1.
            Assert.Equal(client, profiler.FindProfilesByUserName(ProfileAuthenticationOption.All, client, 0, 10, out total).Cast<ProfileInfo>().Single().UserName);
            Assert.Equal(1, total);
            Assert.Equal("mjones", profiler.FindProfilesByUserName(ProfileAuthenticationOption.All, "mjones", 0, 10, out total).Cast<ProfileInfo>().Single().UserName);

            // Every SQL profile was active after 2020; of the directory users mjones was not.
            Assert.Equal(1, profiler.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, new DateTime(2020, 1, 1)));
            // With a cutoff a minute in the future every profile counts as inactive, which gives
            // the same sum as the listing total.
            Assert.Equal(sqlProfiles + 3, profiler.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.UtcNow.AddMinutes(1)));
        }

        [Fact]
        public void SettingsRoundTripAndPropertiesReadBackFromWebConfig()
        {
            HybridProviderSettings settings = new HybridProviderSettings
            {
                ServerURL = "http://127.0.0.1:8080", MinRequiredPasswordLength = 9, EnablePasswordRetrieval = true,
                RequiresQuestionAndAnswer = false, PasswordStrengthRegularExpression = "^.*[0-9].*$", ADDomain = "EXAMPLE",
                ADUsername = "svc", ADPassword = "p&ss", SQLConnectionString = "Host=127.0.0.1", SQLProviderName = "SqlServerStandIn",
                ADConnectionString = "LDAP://127.0.0.1:3389/DC=example,DC=com", InstallHybridProfiler = false, SharePointInstallationPath = "/farm/12"
            };
            // Two properties are added and the second is deleted by Id, so exactly one is left,
            // and its Id must survive the round trip.
            HybridProperty telephone = new HybridProperty { Name = "telephoneNumber", TypeName = "Catalyst.SharePoint.Controls.StringControl, Catalyst.SharePoint.Controls", DisplayName = "Telephone", IsSQL = false };
            settings.ProfileProperties.Add(telephone);
            settings.ProfileProperties.Add(new HybridProperty { Name = "Email" });
            settings.ProfileProperties.DeleteById(settings.ProfileProperties[1].Id);

            string xml = HybridProviderSettings.SerializeSettings(settings);
            HybridProviderSettings back;
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(xml)))
                back = HybridProviderSettings.DeserializeSettings(stream);
            // Serializing the deserialized settings must give the same XML, and the ampersand in
            // the password must come back unescaped.
            Assert.Equal(xml, HybridProviderSettings.SerializeSettings(back));
            Assert.Equal("p&ss", back.ADPassword);
            Assert.Equal(telephone.Id, back.ProfileProperties.Single().Id);
            Assert.False(back.ProfileProperties.Single().IsSQL);

            // tests/app.config holds this property as the HybridProfiler feature writes it.
            Assert.Equal("customProviderData=\"DisplayName=Telephone;IsRequired=False;IsSQL=False;\"", telephone.SerializeCustomProviderData());
            // The properties come from tests/app.config; their Attributes hold the
            // customProviderData entries as strings, so IsSQL reads "False".
            SettingsProperty read = ProfileHelpers.GetWebDotConfigProperties()["telephoneNumber"];
            Assert.Equal("Telephone", read.Attributes["DisplayName"]);
            Assert.Equal("False", read.Attributes["IsSQL"]);
            Assert.Equal(typeof(Catalyst.SharePoint.Controls.StringControl), read.PropertyType);
        }

        /// <summary>The number of profiles in the SQL store, straight from it.</summary>
        private class SqlProfileCount
        {
            public int All()
            {
                // Reads the connection string by the same name the HybridProvider feature writes
                // into web.config, and DbProviderFactories picks the provider by its name.
                ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["HybridProvider_SQLServer"];
                using (var connection = System.Data.Common.DbProviderFactories.GetFactory(cs.ProviderName).CreateConnection())
                {
                    connection.ConnectionString = cs.ConnectionString;
                    connection.Open();
                    var command = connection.CreateCommand();
                    // The ::int cast is PostgreSQL syntax; without it count(*) returns a bigint,
                    // and the (int) unboxing would throw.
                    command.CommandText = "SELECT count(*)::int FROM aspnet_Profile";
                    return (int)command.ExecuteScalar();
                }
            }
        }
    }
}
