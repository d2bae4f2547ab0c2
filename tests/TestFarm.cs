using System;
using System.IO;
using System.Xml.Linq;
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

        public static XDocument WebConfig(SPWebApplication app)
        {
            return XDocument.Load(Path.Combine(app.IisSettings[SPUrlZone.Default].Path.FullName, "web.config"));
        }
    }
}
