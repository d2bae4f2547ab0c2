/*
 * Activates and deactivates each feature on a test farm through the web application's Features
 * collection, then reads the web.config files back as XDocument and checks entries by XPath.
 * Settings builds the provider settings that TestFarm.WriteSettings puts on disk before the
 * HybridProvider and HybridProfiler features are installed. Value is the lookup that most
 * assertions go through. Each test follows the same order: new farm, optional settings, install,
 * add, assert, remove, then assert the entries are gone. The HybridProvider test also checks the
 * Central Administration application, which gets the membership entries but keeps Windows
 * authentication.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Catalyst.SharePoint.Tests
{
    /// <summary>Each feature activated and deactivated on the stand-in farm as SharePoint does it, read back from web.config.</summary>
    public class FeatureTests
    {
        /// <summary>
        /// Each value here is one the assertions look for verbatim after activation, such as the
        /// SQL provider name, the directory connection string, the server URL and the directory
        /// username. The minimum length of 8 comes back as the provider's minRequiredPasswordLength
        /// text "8". SharePointInstallationPath is the test farm's hive, the same folder the
        /// profiler test reads userdisp.aspx from.
        /// </summary>
        public static HybridProviderSettings Settings()
        {
            return new HybridProviderSettings
            {
                ServerURL = "http://127.0.0.1:8080", MinRequiredPasswordLength = 8, MinRequiredNonAlphanumericCharacters = 1,
                RequiresQuestionAndAnswer = true, EnablePasswordRetrieval = false, ADUsername = "cn=svc-sharepoint,dc=example,dc=com",
                ADPassword = "svc-sharepoint-Pass1!", SQLConnectionString = "Host=127.0.0.1;Database=aspnetdb", SQLProviderName = "SqlServerStandIn",
                ADConnectionString = "LDAP://127.0.0.1:3389/DC=example,DC=com", SharePointInstallationPath = TestFarm.Hive
            };
        }

        /// <summary>
        /// Returns null both when no element matches and when the element lacks the attribute, so
        /// an Assert.Null on the result passes in either case. XPathSelectElement takes the first
        /// match, and the explicit string cast of a null XAttribute gives null instead of throwing.
        /// </summary>
        private static string Value(XDocument config, string xpath, string attribute)
        {
            XElement element = config.XPathSelectElement(xpath);
            return element == null ? null : (string)element.Attribute(attribute);
        }

        [Fact]
        public void HybridProviderFeatureWritesWhatTheProvidersReadAndTakesItOut()
        {
            SPWebApplication app = TestFarm.NewFarm();
            // The settings go to disk before activation because the activated web.config carries
            // their values.
            TestFarm.WriteSettings(Settings());
            SPFeatureDefinition definition = TestFarm.InstallFeature("HybridProvider");

            // Adding the feature id activates it, which writes entries into both the site's config
            // and Central Administration's config, as the loop below shows.
            app.Features.Add(definition.Id);
            foreach (SPWebApplication target in new[] { app, app.GetCentralAdminWebApp() })
            {
                XDocument config = TestFarm.WebConfig(target);
                Assert.Equal("SqlServerStandIn", Value(config, "configuration/connectionStrings/add[@name='HybridProvider_SQLServer']", "providerName"));
                Assert.Equal("LDAP://127.0.0.1:3389/DC=example,DC=com", Value(config, "configuration/connectionStrings/add[@name='LocalAdServer']", "connectionString"));
                Assert.Equal("http://127.0.0.1:8080", Value(config, "configuration/appSettings/add[@key='HybridProvider_ApplicationName']", "value"));
                Assert.Equal("cn=svc-sharepoint,dc=example,dc=com", Value(config, "configuration/appSettings/add[@key='ADDomainBlackslashUsername']", "value"));
                Assert.Equal("HybridProvider", Value(config, "configuration/system.web/membership", "defaultProvider"));
                // SHA1 and the Hashed format are not taken from Settings; the feature writes them
                // on its own.
                Assert.Equal("SHA1", Value(config, "configuration/system.web/membership", "hashAlgorithmType"));
                Assert.Equal("8", Value(config, "configuration/system.web/membership/providers/add[@name='HybridProvider']", "minRequiredPasswordLength"));
                Assert.Equal("Hashed", Value(config, "configuration/system.web/membership/providers/add[@name='HybridProvider']", "passwordFormat"));
                // The expected assembly name is computed from the loaded HybridProvider type, so
                // its version and key always match the build under test.
                Assert.NotNull(config.XPathSelectElement("configuration/system.web/compilation/assemblies/add[@assembly='" + typeof(HybridProvider).Assembly.FullName + "']"));
            }
            // Forms authentication and the custom login page go only into the site's own config;
            // Central Administration stays in Windows mode, as the line after next checks.
            XDocument site = TestFarm.WebConfig(app);
            Assert.Equal("Forms", Value(site, "configuration/system.web/authentication", "mode"));
            Assert.Equal("/UserLogin.aspx", Value(site, "configuration/system.web/authentication/forms", "loginUrl"));
            Assert.Equal("Windows", Value(TestFarm.WebConfig(app.GetCentralAdminWebApp()), "configuration/system.web/authentication", "mode"));

            // Deactivation needs no settings file: the entries are taken out by name.
            System.IO.File.Delete(@"C:\HybridProviderSettings.xml");
            // Passing false means deactivation is not forced. It runs after the settings file was
            // deleted, which shows that removal needs only the entry names.
            app.Features.Remove(definition.Id, false);
            site = TestFarm.WebConfig(app);
            Assert.Null(site.XPathSelectElement("configuration/connectionStrings/add[@name='HybridProvider_SQLServer']"));
            // The directory password key is checked as removed, so no credential is left behind in
            // appSettings.
            Assert.Null(site.XPathSelectElement("configuration/appSettings/add[@key='ADPassword']"));
            // The check is wider than the HybridProvider entry: no provider add element may remain
            // at all.
            Assert.Null(site.XPathSelectElement("configuration/system.web/membership/providers/add"));
            Assert.Null(Value(site, "configuration/system.web/membership", "defaultProvider"));
            Assert.Null(site.XPathSelectElement("configuration/system.web/authentication/forms"));
            // Central Administration's appSettings must also be empty, so removal reaches both
            // configs.
            Assert.Null(TestFarm.WebConfig(app.GetCentralAdminWebApp()).XPathSelectElement("configuration/appSettings/add"));
        }
    

        [Fact]
        public void HybridRollerFeatureMakesHybridRollerTheRoleManager()
        {
            SPWebApplication app = TestFarm.NewFarm();
            // No settings file is written before this feature is installed or activated.
            SPFeatureDefinition definition = TestFarm.InstallFeature("HybridRoller");

            app.Features.Add(definition.Id);
            XDocument config = TestFarm.WebConfig(app);
            Assert.Equal("true", Value(config, "configuration/system.web/roleManager", "enabled"));
            Assert.Equal("HybridRoller", Value(config, "configuration/system.web/roleManager", "defaultProvider"));
            Assert.Equal("Catalyst.SharePoint.Authorization.HybridRoller", Value(config, "configuration/system.web/roleManager/providers/add[@name='HybridRoller']", "type"));
            // The expiration of 12 hours does not come from Settings; the feature writes it.
            Assert.Equal("12", Value(config, "configuration/appSettings/add[@key='HybridProvider_RollerExpirationHours']", "value"));
            // Besides web.config, activation sets the RoleManager name in the Default zone's IIS
            // settings. These are read through SPFarm.Local from the farm's first web application,
            // so the stored farm object is checked and not only the local reference.
            Assert.Equal("HybridRoller", SPFarm.Local.Services.GetValue<SPWebService>().WebApplications[0].GetIisSettingsWithFallback(SPUrlZone.Default).RoleManager);
            // Central Administration also receives a roleManager providers element.
            Assert.NotNull(TestFarm.WebConfig(app.GetCentralAdminWebApp()).XPathSelectElement("configuration/system.web/roleManager/providers"));

            app.Features.Remove(definition.Id, false);
            config = TestFarm.WebConfig(app);
            Assert.Null(Value(config, "configuration/system.web/roleManager", "defaultProvider"));
            Assert.Null(config.XPathSelectElement("configuration/system.web/roleManager/providers/add"));
            // No appSettings entry remains, including the expiration hours.
            Assert.Null(config.XPathSelectElement("configuration/appSettings/add"));
            // Deactivation leaves the RoleManager name as an empty string, not null.
            Assert.Equal(string.Empty, SPFarm.Local.Services.GetValue<SPWebService>().WebApplications[0].GetIisSettingsWithFallback(SPUrlZone.Default).RoleManager);
        }

        [Fact]
        public void HybridProfilerFeatureAddsThePictureLibraryProfileAndUserPage()
        {
            SPWebApplication app = TestFarm.NewFarm();
            HybridProviderSettings settings = Settings();
            // A directory property (IsSQL false) with no DisplayName, so the feature writes a
            // profile property entry that the customProviderData assertion below reads.
            settings.ProfileProperties.Add(new HybridProperty { Name = "title", TypeName = "Catalyst.SharePoint.Controls.StringControl, Catalyst.SharePoint.Controls", IsSQL = false });
            TestFarm.WriteSettings(settings);
            SPFeatureDefinition definition = TestFarm.InstallFeature("HybridProfiler");
            string userPage = System.IO.Path.Combine(TestFarm.Hive, "TEMPLATE", "LAYOUTS", "userdisp.aspx");
            // The page text before activation is kept so the end of the test can check that
            // deactivation restores it exactly.
            string original = System.IO.File.ReadAllText(userPage);

            app.Features.Add(definition.Id);
            // Unlike HybridProvider, activating this feature deletes the settings file itself.
            Assert.False(System.IO.File.Exists(@"C:\HybridProviderSettings.xml"));
            // Activation creates this list on the first site's root web, and its ID must equal the
            // PictureLibraryGUID app setting.
            SPList library = app.Sites[0].RootWeb.Lists["Hybrid Profiler Pictures"];
            XDocument config = TestFarm.WebConfig(app);
            Assert.Equal(library.ID.ToString(), Value(config, "configuration/appSettings/add[@key='HybridProvider_PictureLibraryGUID']", "value"));
            Assert.Equal("HybridProfiler", Value(config, "configuration/system.web/profile", "defaultProvider"));
            Assert.Equal("Catalyst.SharePoint.Profiles.HybridProfiler", Value(config, "configuration/system.web/profile/providers/add[@name='HybridProfiler']", "type"));
            // With no DisplayName set, only IsRequired and IsSQL appear, in that order and each
            // ending in a semicolon; compare the telephone property in HybridProfilerTests, where
            // DisplayName=Telephone comes first.
            Assert.Equal("IsRequired=False;IsSQL=False;", Value(config, "configuration/system.web/profile/properties/add[@name='title']", "customProviderData"));
            // Impersonation is turned off on activation and is back to true after removal.
            Assert.Equal("false", Value(config, "configuration/system.web/identity", "impersonate"));
            string patched = System.IO.File.ReadAllText(userPage);
            // The patched page starts with an Assembly directive for the Profiles assembly, and a
            // script is placed right after a closing table tag.
            Assert.StartsWith("<%@ Assembly Name=\"" + typeof(Catalyst.SharePoint.Profiles.Feature).Assembly.FullName, patched);
            Assert.Contains("</table><script", patched);
            // One web application carries the feature here, so the count is 1.
            Assert.Equal(1, Catalyst.SharePoint.Authentication.FeatureHelpers.GetNumWebAppsFeatureIsInstalledOn("HybridProfiler"));

            // Activation deleted the settings file: deactivation works from the farm.
            app.Features.Remove(definition.Id, false);
            // Deactivation deletes the picture library as well as the config entries.
            Assert.DoesNotContain(app.Sites[0].RootWeb.Lists, l => l.Title == "Hybrid Profiler Pictures");
            config = TestFarm.WebConfig(app);
            Assert.Null(config.XPathSelectElement("configuration/appSettings/add"));
            Assert.Null(config.XPathSelectElement("configuration/system.web/profile/properties/add"));
            Assert.Equal("true", Value(config, "configuration/system.web/identity", "impersonate"));
            // A plain string comparison, so any leftover character of the patch fails it.
            Assert.Equal(original, System.IO.File.ReadAllText(userPage));
        }

        [Fact]
        public void AjaxFeatureAddsAndRemovesAjaxInEveryZone()
        {
            SPWebApplication app = TestFarm.NewFarm();
            SPFeatureDefinition definition = TestFarm.InstallFeature("AJAXInstaller");

            app.Features.Add(definition.Id);
            XDocument config = TestFarm.WebConfig(app);
            // Six counts every compilation assembly entry, which is possible because the config
            // has none left once the feature is removed.
            Assert.Equal(6, config.XPathSelectElements("configuration/system.web/compilation/assemblies/add").Count());
            // Assert.Equal on sequences compares in order, so the handlers must appear in exactly
            // this order.
            Assert.Equal(new[] { "*.asmx", "*_AppService.axd", "ScriptResource.axd" }, config.XPathSelectElements("configuration/system.web/httpHandlers/add").Select(e => (string)e.Attribute("path")));
            Assert.NotNull(config.XPathSelectElement("configuration/system.web/httpModules/add[@name='ScriptModule']"));
            Assert.Equal(2, config.XPathSelectElements("configuration/system.web/pages/controls/add[@tagPrefix='asp']").Count());
            // The bindingRedirect elements are in the asm.v1 XML namespace, which the plain XPath
            // paths would not match, so they are found by a namespaced Descendants search.
            Assert.Equal(2, config.Descendants(XName.Get("bindingRedirect", "urn:schemas-microsoft-com:asm.v1")).Count());

            app.Features.Remove(definition.Id, false);
            config = TestFarm.WebConfig(app);
            // Removal leaves every section the feature filled with no add elements.
            Assert.Empty(config.XPathSelectElements("configuration/system.web/compilation/assemblies/add"));
            Assert.Empty(config.XPathSelectElements("configuration/system.web/httpHandlers/add"));
            Assert.Empty(config.XPathSelectElements("configuration/system.web/pages/controls/add"));
            Assert.Empty(config.Descendants(XName.Get("bindingRedirect", "urn:schemas-microsoft-com:asm.v1")));
        }
    }
}
