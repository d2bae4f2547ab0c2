/*
 * Builds SharePoint web.config modifications for appSettings, connection strings, assemblies and
 * sections, then queues or dequeues them on a web application and, optionally, on the farm's
 * Central Administration application. Each builder takes a ref sequence counter that
 * BuildModification stamps on the modification and then increments, so consecutive calls get
 * ascending sequence numbers. Queued changes reach the files only when ApplyMods runs the apply
 * step of both web services. Separately, the class can edit each zone's web.config text directly,
 * and it counts the web applications whose feature collection holds a feature with a given display
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Authentication
{
    public static class FeatureHelpers
    {
        /// <summary>
        /// Returns an EnsureSection modification whose value is an empty element; for example, name
        /// "x" gives "&lt;x&gt;&lt;/x&gt;". It is not queued anywhere, so the caller must pass it
        /// to AddMod.
        /// </summary>
        public static SPWebConfigModification CreateSection(string name, string xpath, ref uint sequence)
        {
            return BuildModification(name, xpath, string.Format("<{0}></{0}>", name), SPWebConfigModification.SPWebConfigModificationType.EnsureSection, ref sequence);
        }

        /// <summary>
        /// Builds an app key = value entry for the appSettings of the web.config and adds it to or removes it from the web app
        /// </summary>
        public static void BuildAppSetting(string key, string value, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequence, bool addToCentralAdmin = false)
        {
            // The name is an XPath that locates this add element under appSettings by its key; key
            // and value go into the XPath and XML text as given.
            var m = BuildModification(
                    string.Format("add[@key='{0}']", key),
                    "configuration/appSettings",
                    string.Format("<add key=\"{0}\" value=\"{1}\" />", key, value),
                    SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    ref sequence
                    );

            // A sequence number is consumed even when removing, because the modification is built
            // before this branch.
            if (trueToAddFalseToRemove)
                AddMod(app, m, addToCentralAdmin);
            else
                RemoveMod(app, m, addToCentralAdmin);
        }

        /// <summary>
        /// A providerName is written only when one is given: SQL Server's own provider needs none.
        /// </summary>
        public static void BuildConnectionString(string name, string connectionString, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequence, bool addToCentralAdmin, string providerName = null)
        {

            // Both forms share one name XPath, so a removal matches the entry whether or not it
            // was added with a provider.
            var m = BuildModification(
                    string.Format("add[@name='{0}']", name),
                    "configuration/connectionStrings",
                    string.IsNullOrEmpty(providerName)
                        ? string.Format("<add name=\"{0}\" connectionString=\"{1}\" />", name, connectionString)
                        : string.Format("<add name=\"{0}\" connectionString=\"{1}\" providerName=\"{2}\" />", name, connectionString, providerName),
                    SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    ref sequence
                    );

            if (trueToAddFalseToRemove)
                AddMod(app, m, addToCentralAdmin);
            else
                RemoveMod(app, m, addToCentralAdmin);
        }

        public static void BuildAssembly(string assembly, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequence, bool addToCentralAdmin = false)
        {
            // The assembly string, for example a full strong name, is used verbatim in both the
            // XPath and the attribute.
            var m = BuildModification(
                    string.Format("add[@assembly='{0}']", assembly),
                    "configuration/system.web/compilation/assemblies",
                    string.Format("<add assembly=\"{0}\" />", assembly),
                    SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    ref sequence
                    );

            if (trueToAddFalseToRemove)
                AddMod(app, m, addToCentralAdmin);
            else
                RemoveMod(app, m, addToCentralAdmin);
        }

        public static SPWebConfigModification BuildModification(string name, string xpath, string value, SPWebConfigModification.SPWebConfigModificationType type, ref uint sequence)
        {
            var mod = new SPWebConfigModification(name, xpath);
            mod.Value = value;
            // Worked example: with sequence 5 on entry, this stamps 5 and leaves the caller's
            // variable at 6 for the next call.
            mod.Sequence = sequence;
            // One owner whatever the hosting process, so a modification added from one process
            // can be removed from another.
            mod.Owner = "Catalyst.SharePoint";
            mod.Type = type;
            sequence++;
            return mod;
        }

        public static void AddMod(SPWebApplication app, SPWebConfigModification mod, bool addToCentralAdmin = false)
        {
            // This only queues the change in the application's collection; nothing is written to
            // disk until ApplyMods runs.
            app.WebConfigModifications.Add(mod);

            if (addToCentralAdmin)
            {
                SPWebApplication centralAdmin = GetCentralAdminWebApp(app);
                // The same modification object is also queued in the Central Administration
                // collection.
                centralAdmin.WebConfigModifications.Add(mod);
            }
        }

        /// <summary>
        /// Removes the queued modifications with the same name, path and owner as the one just built:
        /// a new object never equals the stored one.
        /// </summary>
        public static void RemoveMod(SPWebApplication app, SPWebConfigModification mod, bool addToCentralAdmin)
        {
            RemoveMatching(app.WebConfigModifications, mod);

            if (addToCentralAdmin)
            {
                SPWebApplication centralAdmin = GetCentralAdminWebApp(app);
                RemoveMatching(centralAdmin.WebConfigModifications, mod);
            }
        }

        private static void RemoveMatching(Collection<SPWebConfigModification> mods, SPWebConfigModification mod)
        {
            // ToList snapshots the matches first, because removing items while enumerating the
            // collection itself would throw. Value and type are not compared, so every entry with
            // this name, path and owner is removed.
            foreach (SPWebConfigModification stored in mods.Where(m => m.Name == mod.Name && m.Path == mod.Path && m.Owner == mod.Owner).ToList())
                mods.Remove(stored);
        }

        public static SPAdministrationWebApplication GetCentralAdminWebApp(this SPWebApplication app)
        {
            // Finds the farm's local Central Administration application through the app's farm. As
            // an extension method, it can also be called as app.GetCentralAdminWebApp().
            return SPAdministrationWebApplication.GetInstanceLocalToFarm(app.Farm);
        }

        public static void ApplyMods(SPWebApplication app)
        {
            // Both web services are applied every time, whether or not anything was queued for
            // Central Administration.
            app.WebService.ApplyWebConfigModifications();
            SPWebApplication centralAdmin = GetCentralAdminWebApp(app);
            centralAdmin.WebService.ApplyWebConfigModifications();
        }

        public static void ClearMods(SPWebApplication app)
        {
            // Removes every queued modification, whatever its owner, from both the application and
            // Central Administration.
            app.WebConfigModifications.Clear();

            SPWebApplication centralAdmin = GetCentralAdminWebApp(app);
            centralAdmin.WebConfigModifications.Clear();
        }

        public static void AddOrRemoveMod(SPWebApplication app, string name, string xpath, string value, SPWebConfigModification.SPWebConfigModificationType type, ref uint sequence, bool trueToAddFalseToRemove, bool addToCentralAdmin = false)
        {
            // General form of the builders above for any name, path, value and type; the sequence
            // is consumed whether adding or removing.
            var mod = BuildModification(
                    name,
                    xpath,
                    value,
                    type,
                    ref sequence
                    );

            if (trueToAddFalseToRemove)
                AddMod(app, mod, addToCentralAdmin);
            else
                RemoveMod(app, mod, addToCentralAdmin);
        }

        /// <summary>
        /// Gets the web.config paths for all the zones the app is hosted on. Used when deactivating 
        /// a feature on an app to remove entries it put in the web.config
        /// </summary>
        public static List<string> GetWebDotConfigPathsForApp(SPWebApplication app)
        {
            List<string> configLocations = new List<string>();

            try
            {
                foreach (var zone in app.IisSettings.Values)
                {
                    // Each IIS zone's directory is combined with the file name, so an app extended
                    // to two zones yields two paths.
                    configLocations.Add(Path.Combine(zone.Path.ToString(), "web.config"));
                }
            }

            catch (Exception ex)
            {
                   EventLog.WriteEntry("Catalyst.SharePoint.Authentication.FeatureHelpers - GetWebDotConfigPathsForApp", ex.ToString());
                   // Logs to the Windows event log and rethrows, so callers still see the failure.
                   throw;
            }


            return configLocations;
        }

        /// <summary>
        /// Updates all the web.config files for the given web app
        /// </summary>
        /// <param name="trueToAddFalseToRemove">True to add the key, false to remove</param>
        public static void ManuallyUpdateAllWebDotConfigs(SPWebApplication app, string currentXML, string newXML, bool trueToAddFalseToRemove)
        {
            try
            {
                List<string> configLocations = GetWebDotConfigPathsForApp(app);
                foreach (string configLocation in configLocations)
                {
                    string fileXml = string.Empty;
                    using (StreamReader sr = new StreamReader(configLocation))
                    {
                        fileXml = sr.ReadToEnd();
                    }

                    if (trueToAddFalseToRemove)
                    {
                        // Adding is skipped when newXML already appears anywhere in the file, so
                        // repeated calls do not duplicate it. Otherwise newXML goes right after
                        // every occurrence of currentXML; for example, "<appSettings>" becomes
                        // "<appSettings><add .../>".
                        if (fileXml.IndexOf(newXML) == -1)
                        {
                            fileXml = fileXml.Replace(currentXML, string.Format("{0}{1}", currentXML, newXML));
                        }
                    }
                    else
                    {
                        // Removing deletes every exact occurrence of newXML and ignores
                        // currentXML.
                        fileXml = fileXml.Replace(newXML, string.Empty);
                    }
                    // The file is rewritten even when its text did not change.
                    using (StreamWriter sw = new StreamWriter(configLocation, false))
                    {
                        sw.Write(fileXml);
                    }
                }
            }

            catch (Exception ex)
            {
                 EventLog.WriteEntry("Catalyst.SharePoint.Authentication.FeatureHelpers - ManuallyUpdateAllWebDotConfigs", ex.ToString());
                 throw;
            }
        }

        public static bool FeatureIsInstalledOnOnlyOneWebApp(string featureDisplayName)
        {
            // Returns false both when no application has the feature and when several do.
            return GetNumWebAppsFeatureIsInstalledOn(featureDisplayName) == 1;
        }

        /// <summary>
        /// Determines the number of web apps a given feature has been deployed to, 
        /// useful when determining if it is the last web app to deploy it so the web.config
        /// settings will be deactivated
        /// </summary>
        public static int GetNumWebAppsFeatureIsInstalledOn(string featureDisplayName)
        {
            int returnNum = 0;

            // Only web applications of the local farm's SPWebService are counted.
            foreach (SPWebApplication wa in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications)
            {
                if (IsFeatureInstalled(wa, featureDisplayName))
                {
                    returnNum++;
                }
            }

            return returnNum;
        }

        /// <summary>
        /// Returns if a feature is installed
        /// </summary>
        public static bool IsFeatureInstalled(SPWebApplication app, string featureName)
        {
            foreach (SPFeature existingFeature in app.Features)
            {
                // The display-name comparison is ordinal and case-sensitive, and the first match
                // ends the search.
                if (existingFeature.Definition.DisplayName.Equals(featureName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
