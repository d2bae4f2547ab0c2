/*
 * Checks the helpers that turn feature settings into web.config modifications on a fresh farm from
 * TestFarm. The Build and Create calls take a shared sequence counter by reference: each stamps
 * its modification with the counter's current value and then advances the counter by one, so calls
 * in a row get ascending sequence numbers. ApplyMods writes the queued list into web.config, which
 * the tests read back as XML, and calls with the add flag false take the entry out again. The
 * other tests cover mirroring onto Central Administration, direct text edits of web.config and
 * counting where a feature is activated.
 */
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using ModType = Microsoft.SharePoint.Administration.SPWebConfigModification.SPWebConfigModificationType;

namespace Catalyst.SharePoint.Tests
{
    public class FeatureHelpersTests
    {
        [Fact]
        public void AppSettingIsWrittenOnAddAndTakenOutOnRemove()
        {
            SPWebApplication app = TestFarm.NewFarm();
            // Starting at four shows that the modification takes the counter's current value and
            // that the counter then moves on to five.
            uint sequence = 4;
            FeatureHelpers.BuildAppSetting("Key", "Value", app, true, ref sequence);

            SPWebConfigModification mod = app.WebConfigModifications.Single();
            Assert.Equal("add[@key='Key']", mod.Name);
            Assert.Equal("configuration/appSettings", mod.Path);
            Assert.Equal("<add key=\"Key\" value=\"Value\" />", mod.Value);
            Assert.Equal(ModType.EnsureChildNode, mod.Type);
            Assert.Equal(4u, mod.Sequence);
            Assert.Equal(5u, sequence);

            FeatureHelpers.ApplyMods(app);
            Assert.Equal("Value", TestFarm.WebConfig(app).XPathSelectElement("configuration/appSettings/add[@key='Key']").Attribute("value").Value);

            // The sequence given on removal need not match the one used when adding; the entry is
            // still taken out of the list.
            sequence = 0;
            FeatureHelpers.BuildAppSetting("Key", "Value", app, false, ref sequence);
            Assert.Empty(app.WebConfigModifications);
            // Applying the now empty list also removes the setting from the file already written,
            // not just from the queue.
            FeatureHelpers.ApplyMods(app);
            Assert.Null(TestFarm.WebConfig(app).XPathSelectElement("configuration/appSettings/add[@key='Key']"));
        }

        [Fact]
        public void CallsSharingACounterTakeAscendingSequences()
        {
            SPWebApplication app = TestFarm.NewFarm();
            uint sequence = 0;
            // CreateSection draws its number from the same counter before AddMod queues the
            // section, so the section gets sequence zero.
            FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("roleManager", "configuration/system.web", ref sequence));
            FeatureHelpers.BuildAssembly("A, Version=1.0.0.0", app, true, ref sequence);
            FeatureHelpers.BuildConnectionString("Db", "Host=x", app, true, ref sequence, false);
            // EnsureAttribute sets one attribute on the section created above, and its higher
            // sequence places it after that section.
            FeatureHelpers.AddOrRemoveMod(app, "enabled", "configuration/system.web/roleManager", "true", ModType.EnsureAttribute, ref sequence, true);

            Assert.Equal(new uint[] { 0, 1, 2, 3 }, app.WebConfigModifications.Select(m => m.Sequence).ToArray());
            Assert.Equal(4u, sequence);
            Assert.Equal("<roleManager></roleManager>", app.WebConfigModifications[0].Value);
            Assert.Equal(ModType.EnsureSection, app.WebConfigModifications[0].Type);
            // An assembly reference goes under compilation/assemblies, while a connection string
            // goes into the top-level connectionStrings section.
            Assert.Equal("configuration/system.web/compilation/assemblies", app.WebConfigModifications[1].Path);
            Assert.Equal("<add name=\"Db\" connectionString=\"Host=x\" />", app.WebConfigModifications[2].Value);

            FeatureHelpers.ApplyMods(app);
            var config = TestFarm.WebConfig(app);
            Assert.Equal("true", config.XPathSelectElement("configuration/system.web/roleManager").Attribute("enabled").Value);
            Assert.NotNull(config.XPathSelectElement("configuration/system.web/compilation/assemblies/add[@assembly='A, Version=1.0.0.0']"));
            Assert.NotNull(config.XPathSelectElement("configuration/connectionStrings/add[@name='Db']"));
        }

        [Fact]
        public void CentralAdminGetsTheModificationOnlyWhenAsked()
        {
            SPWebApplication app = TestFarm.NewFarm();
            SPWebApplication centralAdmin = app.GetCentralAdminWebApp();
            uint sequence = 0;
            // The trailing true also queues the modification on the Central Administration web
            // application; the next call leaves it out, so that setting stays on the content
            // application only.
            FeatureHelpers.BuildAppSetting("Shared", "1", app, true, ref sequence, true);
            FeatureHelpers.BuildAppSetting("Local", "2", app, true, ref sequence);

            Assert.Equal(2, app.WebConfigModifications.Count);
            Assert.Equal("add[@key='Shared']", centralAdmin.WebConfigModifications.Single().Name);

            FeatureHelpers.ApplyMods(app);
            var adminConfig = TestFarm.WebConfig(centralAdmin);
            Assert.NotNull(adminConfig.XPathSelectElement("configuration/appSettings/add[@key='Shared']"));
            Assert.Null(adminConfig.XPathSelectElement("configuration/appSettings/add[@key='Local']"));

            // ClearMods empties both lists, the Central Administration one included, even though
            // only the content application is passed in.
            FeatureHelpers.ClearMods(app);
            Assert.Empty(app.WebConfigModifications);
            Assert.Empty(centralAdmin.WebConfigModifications);
        }

        [Fact]
        public void ManualUpdateInsertsOnceAfterTheAnchorAndRemovesAgain()
        {
            SPWebApplication app = TestFarm.NewFarm();
            string path = FeatureHelpers.GetWebDotConfigPathsForApp(app).Single();
            // The test farm yields exactly one path: web.config in the IIS folder of the default
            // zone.
            Assert.Equal(Path.Combine(app.IisSettings[SPUrlZone.Default].Path.ToString(), "web.config"), path);

            FeatureHelpers.ManuallyUpdateAllWebDotConfigs(app, "<appSettings>", "<add key=\"M\" value=\"1\" />", true);
            // Running the same insertion twice still leaves a single entry, so a repeated call
            // does not add a second copy.
            FeatureHelpers.ManuallyUpdateAllWebDotConfigs(app, "<appSettings>", "<add key=\"M\" value=\"1\" />", true);
            string text = File.ReadAllText(path);
            // The snippet is placed directly after the anchor text, with nothing between them.
            Assert.Contains("<appSettings><add key=\"M\" value=\"1\" />", text);
            Assert.Single(TestFarm.WebConfig(app).XPathSelectElements("configuration/appSettings/add[@key='M']"));

            // With false, the same snippet text is taken out of the file again.
            FeatureHelpers.ManuallyUpdateAllWebDotConfigs(app, "<appSettings>", "<add key=\"M\" value=\"1\" />", false);
            Assert.DoesNotContain("key=\"M\"", File.ReadAllText(path));
        }

        [Fact]
        public void FeatureCountsFollowActivation()
        {
            SPWebApplication app = TestFarm.NewFarm();
            // The manifest must sit under the hive's TEMPLATE\FEATURES folder, because the
            // definition is added by a path relative to that folder.
            string folder = Path.Combine(TestFarm.Hive, "TEMPLATE", "FEATURES", "Plain");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Feature.xml"),
                "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"6d1c0a8e-0b5c-4c39-9d2b-0a4c1f4b7e11\" Title=\"Plain\" Scope=\"WebApplication\" />");
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.Add(@"Plain\Feature.xml", System.Guid.Empty, false);

            // Installing the definition on the farm does not count; only activation on the web
            // application does.
            Assert.False(FeatureHelpers.IsFeatureInstalled(app, "Plain"));
            Assert.Equal(0, FeatureHelpers.GetNumWebAppsFeatureIsInstalledOn("Plain"));

            app.Features.Add(definition.Id);
            Assert.True(FeatureHelpers.IsFeatureInstalled(app, "Plain"));
            // Feature names are compared case-sensitively.
            Assert.False(FeatureHelpers.IsFeatureInstalled(app, "plain"));
            Assert.True(FeatureHelpers.FeatureIsInstalledOnOnlyOneWebApp("Plain"));

            app.Features.Remove(definition.Id, false);
            Assert.Equal(0, FeatureHelpers.GetNumWebAppsFeatureIsInstalledOn("Plain"));
        }
    }
}
