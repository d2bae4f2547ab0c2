// Stand-in for SharePoint's command line tool stsadm.exe, with the operations the installer runs:
//   stsadm -o installfeature|uninstallfeature -filename NAME\Feature.xml [-force]
//   stsadm -o activatefeature|deactivatefeature -filename NAME\Feature.xml -url URL [-force]
//   stsadm -o siteowner -url URL -ownerlogin LOGIN (the site collection's administrator)
// The manifest is read under the farm's TEMPLATE\FEATURES folder; the feature's receiver is loaded
// from this program's folder, which stands in for the GAC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Stsadm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                    options[args[i].Substring(1)] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : string.Empty;
            }

            try
            {
                string operation = options.ContainsKey("o") ? options["o"].ToLowerInvariant() : string.Empty;
                string manifest = options.ContainsKey("filename") ? options["filename"] : null;
                bool force = options.ContainsKey("force");
                if (manifest == null && operation != "siteowner")
                    throw new ArgumentException("Missing required argument: filename.");

                switch (operation)
                {
                    case "siteowner":
                        SPWeb root = new SPSite(Url(options)).RootWeb;
                        string login = options["ownerlogin"];
                        root.SiteUsers.Add(login, string.Empty, login.Substring(login.LastIndexOfAny(new[] { ':', '\\' }) + 1), string.Empty);
                        root.SiteUsers[options["ownerlogin"]].IsSiteAdmin = true;
                        root.Update();
                        break;
                    case "installfeature":
                        SPFarm.Local.FeatureDefinitions.Add(manifest, Guid.Empty, force);
                        break;
                    case "uninstallfeature":
                        SPFarm.Local.FeatureDefinitions.Remove(FeatureId(manifest), force);
                        break;
                    case "activatefeature":
                        new SPSite(Url(options)).WebApplication.Features.Add(FeatureId(manifest), force);
                        break;
                    case "deactivatefeature":
                        new SPSite(Url(options)).WebApplication.Features.Remove(FeatureId(manifest), force);
                        break;
                    default:
                        throw new ArgumentException(string.Format("Command line error. Unknown operation '{0}'.", operation));
                }
                Console.WriteLine("Operation completed successfully.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }

        private static string Url(Dictionary<string, string> options)
        {
            if (!options.ContainsKey("url"))
                throw new ArgumentException("Missing required argument: url.");
            return options["url"].Trim('"');
        }

        /// <summary>The Id of the feature whose manifest lies at this path under TEMPLATE\FEATURES.</summary>
        private static Guid FeatureId(string manifest)
        {
            string features = Path.Combine(SPUtility.GetGenericSetupPath("TEMPLATE"), "FEATURES");
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(features, manifest.Replace('\\', '/')));
            return new Guid(doc.DocumentElement.GetAttribute("Id"));
        }
    }
}
