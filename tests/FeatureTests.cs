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

        private static string Value(XDocument config, string xpath, string attribute)
        {
            XElement element = config.XPathSelectElement(xpath);
            return element == null ? null : (string)element.Attribute(attribute);
        }

        [Fact]
        public void HybridProviderFeatureWritesWhatTheProvidersReadAndTakesItOut()
        {
            SPWebApplication app = TestFarm.NewFarm();
            TestFarm.WriteSettings(Settings());
            SPFeatureDefinition definition = TestFarm.InstallFeature("HybridProvider");

            app.Features.Add(definition.Id);
            foreach (SPWebApplication target in new[] { app, app.GetCentralAdminWebApp() })
            {
                XDocument config = TestFarm.WebConfig(target);
                Assert.Equal("SqlServerStandIn", Value(config, "configuration/connectionStrings/add[@name='HybridProvider_SQLServer']", "providerName"));
                Assert.Equal("LDAP://127.0.0.1:3389/DC=example,DC=com", Value(config, "configuration/connectionStrings/add[@name='LocalAdServer']", "connectionString"));
                Assert.Equal("http://127.0.0.1:8080", Value(config, "configuration/appSettings/add[@key='HybridProvider_ApplicationName']", "value"));
                Assert.Equal("cn=svc-sharepoint,dc=example,dc=com", Value(config, "configuration/appSettings/add[@key='ADDomainBlackslashUsername']", "value"));
                Assert.Equal("HybridProvider", Value(config, "configuration/system.web/membership", "defaultProvider"));
                Assert.Equal("8", Value(config, "configuration/system.web/membership/providers/add[@name='HybridProvider']", "minRequiredPasswordLength"));
                Assert.Equal("Hashed", Value(config, "configuration/system.web/membership/providers/add[@name='HybridProvider']", "passwordFormat"));
                Assert.NotNull(config.XPathSelectElement("configuration/system.web/compilation/assemblies/add[@assembly='" + typeof(HybridProvider).Assembly.FullName + "']"));
            }
            XDocument site = TestFarm.WebConfig(app);
            Assert.Equal("Forms", Value(site, "configuration/system.web/authentication", "mode"));
            Assert.Equal("/UserLogin.aspx", Value(site, "configuration/system.web/authentication/forms", "loginUrl"));
            Assert.Equal("Windows", Value(TestFarm.WebConfig(app.GetCentralAdminWebApp()), "configuration/system.web/authentication", "mode"));

            app.Features.Remove(definition.Id, false);
            site = TestFarm.WebConfig(app);
            Assert.Null(site.XPathSelectElement("configuration/connectionStrings/add[@name='HybridProvider_SQLServer']"));
            Assert.Null(site.XPathSelectElement("configuration/appSettings/add[@key='ADPassword']"));
            Assert.Null(site.XPathSelectElement("configuration/system.web/membership/providers/add"));
            Assert.Null(Value(site, "configuration/system.web/membership", "defaultProvider"));
            Assert.Null(site.XPathSelectElement("configuration/system.web/authentication/forms"));
            Assert.Null(TestFarm.WebConfig(app.GetCentralAdminWebApp()).XPathSelectElement("configuration/appSettings/add"));
        }
    }
}
