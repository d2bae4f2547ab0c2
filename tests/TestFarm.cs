using System;
using System.IO;
using System.Xml.Linq;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Catalyst.SharePoint.Tests
{
    /// <summary>Points the SharePoint stand-in at a new, empty farm in a folder of its own.</summary>
    public static class TestFarm
    {
        public static SPWebApplication NewFarm()
        {
            string folder = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Path.Combine(folder, "farm.xml"));
            return SPFarm.Local.Services.GetValue<SPWebService>().WebApplications[0];
        }

        /// <summary>The farm's SharePoint "12" folder, beside its farm file.</summary>
        public static string Hive
        {
            get { return Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("SHAREPOINT_FARM")), "12"); }
        }

        /// <summary>Installs a feature of the installer's folder as stsadm would, from the farm's FEATURES folder.</summary>
        public static SPFeatureDefinition InstallFeature(string name)
        {
            string folder = Path.Combine(Hive, "TEMPLATE", "FEATURES", name);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Features", name, "Feature.xml"), Path.Combine(folder, "Feature.xml"), true);
            return SPFarm.Local.FeatureDefinitions.Add(name + @"\Feature.xml", Guid.Empty, true);
        }

        /// <summary>Writes the settings where the installer leaves them for the features.</summary>
        public static void WriteSettings(HybridProviderSettings settings)
        {
            using (StreamWriter writer = new StreamWriter(@"C:\HybridProviderSettings.xml"))
            {
                writer.Write(HybridProviderSettings.SerializeSettings(settings));
            }
        }

        public static XDocument WebConfig(SPWebApplication app)
        {
            return XDocument.Load(Path.Combine(app.IisSettings[SPUrlZone.Default].Path.FullName, "web.config"));
        }
    }
}
