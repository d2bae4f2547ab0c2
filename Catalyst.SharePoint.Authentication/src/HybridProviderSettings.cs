using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// What the installer asks for and saves to C:\HybridProviderSettings.xml, where the features'
    /// receivers read it.
    /// </summary>
    public class HybridProviderSettings
    {
        public HybridProviderSettings()
        {
            MinRequiredPasswordLength = 7;
            MinRequiredNonAlphanumericCharacters = 1;
            EnablePasswordReset = true;
            RequiresQuestionAndAnswer = true;
            InstallHybridProfiler = true;
            ProfileProperties = new HybridPropertyCollection();
            SharePointInstallationPath = @"C:\Program Files\Common Files\Microsoft Shared\web server extensions\12";
        }

        public string ServerURL { get; set; }
        public int MinRequiredPasswordLength { get; set; }
        public int MinRequiredNonAlphanumericCharacters { get; set; }
        public bool EnablePasswordRetrieval { get; set; }
        public bool EnablePasswordReset { get; set; }
        public bool RequiresUniqueEmail { get; set; }
        public bool RequiresQuestionAndAnswer { get; set; }
        public string PasswordStrengthRegularExpression { get; set; }
        public string ADDomain { get; set; }
        public string ADUsername { get; set; }
        public string ADPassword { get; set; }
        public string SQLConnectionString { get; set; }

        /// <summary>
        /// The invariant name of the ADO.NET provider for SQLConnectionString; empty for SQL
        /// Server's own.
        /// </summary>
        public string SQLProviderName { get; set; }
        public string ADConnectionString { get; set; }
        public bool InstallHybridProfiler { get; set; }
        public HybridPropertyCollection ProfileProperties { get; set; }

        /// <summary>
        /// SharePoint's "12" folder, holding TEMPLATE\FEATURES and TEMPLATE\LAYOUTS.
        /// </summary>
        public string SharePointInstallationPath { get; set; }

        /// <summary>
        /// The settings as XML without a declaration, so that it reads back from the bytes of any
        /// encoding the text is written in.
        /// </summary>
        public static string SerializeSettings(HybridProviderSettings settings)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                new XmlSerializer(typeof(HybridProviderSettings)).Serialize(writer, settings);
            }
            return xml.ToString();
        }

        public static HybridProviderSettings DeserializeSettings(Stream stream)
        {
            return (HybridProviderSettings)new XmlSerializer(typeof(HybridProviderSettings)).Deserialize(stream);
        }

        /// <summary>
        /// The addresses of the farm's web applications.
        /// </summary>
        public static List<string> GetAllSites()
        {
            List<string> sites = new List<string>();
            foreach (SPWebApplication app in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications)
            {
                sites.Add(app.GetResponseUri(SPUrlZone.Default).GetLeftPart(UriPartial.Authority));
            }
            return sites;
        }
    }
}
