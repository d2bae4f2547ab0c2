/*
 * Installs and removes the HybridProfiler across a SharePoint web application when the feature is
 * activated or deactivated. Activation reads C:\HybridProviderSettings.xml twice. The first read
 * patches the farm's layouts page userdisp.aspx with an assembly directive and a redirect script.
 * After a picture library is created on the root web of the application's first site collection,
 * the second read queues web.config modifications and deletes the file. Deactivation reverses the
 * same steps, taking settings from that file if one exists again, or else rebuilding them from the
 * queued modifications. It reads the library's ID back out of web.config before the modifications
 * that hold it are removed.
 */
using System;
using System.Web;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Xml.XPath;
using System.IO;
using Catalyst.SharePoint.Utilities;
using Catalyst.SharePoint.Authentication;
using Catalyst.SharePoint.ActiveDirectory;

namespace Catalyst.SharePoint.Profiles
{
    public class Feature : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Guid picGuid = Guid.Empty;
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // Read with the file kept (false) so the second read at the end of this method can
            // still find it; that later read passes true and deletes it.
            UpdateUserControl(GetSettings(false));
            // The library goes on the root web of the first site collection in the web
            // application, and deactivation deletes it from the same place.
            using (SPSite site = app.Sites[0])
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.RootWeb)
                {
                    web.AllowUnsafeUpdates = true;
                    // Lists.Add returns the new list's ID, which is kept and later stored in
                    // web.config as the HybridProvider_PictureLibraryGUID app setting.
                    picGuid = web.Lists.Add("Hybrid Profiler Pictures", "These are the pictures used for user profiles.", SPListTemplateType.PictureLibrary);
                    SPList pictureLibrary = web.Lists[picGuid];
                    pictureLibrary.OnQuickLaunch = true;
                    pictureLibrary.Update();
                    web.Update();
                }
            }
            // Runs last because GetSettings(true) deletes the settings file, so nothing after this
            // point can read it again.
            UpdateWebConfigFile(app, GetSettings(true), true, picGuid);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // Activation deleted the settings file: without a new one, the farm serves.
            HybridProviderSettings settings = File.Exists(@"C:\HybridProviderSettings.xml") ? GetSettings(false) : GetSettingsFromFarm(app);
            // Read before UpdateWebConfigFile below, because that call removes from web.config the
            // app setting that holds this ID.
            Guid picLibListID = GetPicLibId(app);
            // userdisp.aspx sits in the farm's shared layouts folder and serves every web
            // application, so the patch is undone only when the helper reports a single web
            // application with HybridProfiler.
            if (FeatureHelpers.FeatureIsInstalledOnOnlyOneWebApp("HybridProfiler"))
            {
                RetractUserControl(settings);
            }
            using (SPSite site = app.Sites[0])
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.RootWeb)
                {
                    web.AllowUnsafeUpdates = true;
                    web.Lists.Delete(picLibListID);
                    web.Update();
                }
            }

            // Passing false runs the same modification calls in removal mode, with the settings
            // chosen above supplying the property names.
            UpdateWebConfigFile(app, settings, false, picLibListID);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private string GetJavaScript()
        {
            // typeof(HybridProfiler) concatenates as its full type name, so at page run time the
            // server code calls HybridProfiler.IsFeatureInstalledOnThisWeb. When that returns
            // True, the browser goes to _layouts/HybridProfiler/UserInfo.aspx under the current
            // web, carrying the request's query string encoded as a script string literal.
            // UpdateUserControl searches for this exact text and RetractUserControl removes it, so
            // changing it leaves earlier injected copies unmatched.
            return "<script type=\"text/javascript\" language=\"javascript\">if('<% =" + typeof(HybridProfiler) + ".IsFeatureInstalledOnThisWeb() %>' == 'True') { window.location.href = '<% =SPContext.Current.Web.Url %>' + '/_layouts/HybridProfiler/UserInfo.aspx' + '<% =Microsoft.SharePoint.Utilities.SPHttpUtility.EcmaScriptStringLiteralEncode(this.Request.Url.Query) %>' }</script>";
        }

        private string GetFileName(string installPath)
        {
            // The page sits under the TEMPLATE\LAYOUTS folder of the installation root taken from
            // the settings; GetSettingsFromFarm fills that root with the generic setup path.
            return Path.Combine(installPath, @"TEMPLATE\LAYOUTS\userdisp.aspx");
        }

        private string GetAssembly()
        {
            // The page needs this directive to resolve HybridProfiler. The full name includes the
            // version, so an assembly with a new version produces text that no longer matches a
            // directive written earlier.
            return "<%@ Assembly Name=\"" + typeof(Feature).Assembly.FullName +  "\" %>";
        }

        private void UpdateUserControl(HybridProviderSettings settings)
        {
            string buffer = string.Empty;
            string assemblyLine = GetAssembly();
            string directive = GetJavaScript();
            string fileName = GetFileName(settings.SharePointInstallationPath);

            using (StreamReader reader = new StreamReader(fileName))
            {
                buffer = reader.ReadToEnd();
            }

            // Returning when the script is already present keeps repeated activations from
            // injecting it again.
            if (buffer.IndexOf(directive) != -1)
            {
                return;
            }

            // String.Replace affects every "</table>", so a page with several tables gets the
            // script after each one, and a page with none gets no script, only the directive
            // below.
            buffer = buffer.Replace("</table>", string.Format("</table>{0}", directive));

            // Append is false, so the file is truncated and the whole patched text is written
            // back.
            using (StreamWriter stream = new StreamWriter(fileName, false))
            {
                // The directive is prepended unless the page already begins with it, which keeps
                // it at the very start.
                if (!buffer.StartsWith(assemblyLine))
                {
                    buffer = string.Format("{0}{1}", assemblyLine, buffer);
                }
                stream.Write(buffer);
            }
        }

        private void RetractUserControl(HybridProviderSettings settings)
        {
            string buffer = string.Empty;
            string assemblyLine = GetAssembly();
            string directive = GetJavaScript();
            string fileName = GetFileName(settings.SharePointInstallationPath);

            using (StreamReader reader = new StreamReader(fileName))
            {
                buffer = reader.ReadToEnd();
            }

            // Both calls remove every occurrence wherever it sits; text that differs from what
            // GetJavaScript and GetAssembly produce now is left in place.
            buffer = buffer.Replace(directive, string.Empty);
            buffer = buffer.Replace(assemblyLine, string.Empty);

            using (StreamWriter stream = new StreamWriter(fileName, false))
            {
                stream.Write(buffer);
            }
        }

        private void UpdateWebConfigFile(SPWebApplication app, HybridProviderSettings settings, bool trueToAddFalseToRemove, Guid picLibListID)
        {
            // One counter is passed by ref through every helper call below, so each helper sees
            // the value left by the one before and the order of the calls matters.
            uint id = 0;
            // The profile, providers and properties sections are ensured only on activation, and
            // removal leaves them in web.config.
            if (trueToAddFalseToRemove)
            {
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("profile", "configuration/system.web", ref id));
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("providers", "configuration/system.web/profile", ref id));
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("properties", "configuration/system.web/profile", ref id));
            }

            FeatureHelpers.BuildAssembly(typeof(HybridProfiler).Assembly.FullName, app, trueToAddFalseToRemove, ref id);
            FeatureHelpers.BuildAssembly(typeof(ADHelpers).Assembly.FullName, app, trueToAddFalseToRemove, ref id);
            FeatureHelpers.AddOrRemoveMod(app, "defaultProvider", "configuration/system.web/profile", "HybridProfiler", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id, trueToAddFalseToRemove);
            FeatureHelpers.AddOrRemoveMod(app, "add[@name='HybridProfiler']", "configuration/system.web/profile/providers", "<add name=\"HybridProfiler\" type=\"" + typeof(HybridProfiler).FullName + "\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref id, trueToAddFalseToRemove);
            FeatureHelpers.BuildAppSetting("HybridProvider_PictureLibraryGUID", picLibListID.ToString(), app, trueToAddFalseToRemove, ref id);
            // Adds one entry per configured property. For example, a property Title of type
            // System.String yields <add name="Title" type="System.String" ... />, with
            // SerializeCustomProviderData's text placed among the attributes.
            foreach (HybridProperty property in settings.ProfileProperties)
            {
                FeatureHelpers.AddOrRemoveMod(app, string.Format("add[@name='{0}']", property.Name), "configuration/system.web/profile/properties", string.Format("<add name=\"{0}\" type=\"{1}\" {2} />", property.Name, property.TypeName, property.SerializeCustomProviderData()), SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref id, trueToAddFalseToRemove);
            }

            // While the feature is active, identity impersonate is "false"; after deactivation the
            // attribute is left set to "true" rather than removed.
            if (trueToAddFalseToRemove)
            {
                FeatureHelpers.AddMod(app, FeatureHelpers.BuildModification("impersonate", "configuration/system.web/identity", "false", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id));
            }
            else
            {
                // Activation's "false" is taken out first, or its higher sequence would win over "true".
                FeatureHelpers.RemoveMod(app, FeatureHelpers.BuildModification("impersonate", "configuration/system.web/identity", "false", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id), false);
                FeatureHelpers.AddMod(app, FeatureHelpers.BuildModification("impersonate", "configuration/system.web/identity", "true", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id));
            }
            // The queued changes are applied first, and then the web application object is saved.
            FeatureHelpers.ApplyMods(app);
            app.Update(true);
        }

        private Guid GetPicLibId(SPWebApplication app)
        {
            try
            {
                foreach (string path in FeatureHelpers.GetWebDotConfigPathsForApp(app))
                {
                    // This selects the web.config whose folder equals the Default zone's IIS path.
                    // Replace drops every "\web.config" in the path, and the comparison is exact
                    // and case-sensitive.
                    if (path.Replace(Path.DirectorySeparatorChar + "web.config", string.Empty).Equals(app.GetIisSettingsWithFallback(SPUrlZone.Default).Path.ToString()))
                    {
                        using (StreamReader reader = new StreamReader(path))
                        {
                            XPathDocument document = new XPathDocument(reader.BaseStream);
                            // A missing app setting makes the first SelectSingleNode return null,
                            // and the resulting exception goes through the catch below.
                            return new Guid(document.CreateNavigator().SelectSingleNode("configuration/appSettings/add[@key='HybridProvider_PictureLibraryGUID']").SelectSingleNode("@value").Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged under a source built from the type name and then rethrown,
                // so deactivation stops before userdisp.aspx or the library is touched.
                System.Diagnostics.EventLog.WriteEntry(typeof(Feature) + " - GetPicLibId", e.ToString());
                throw;
            }
            // Reached when no web.config path matches the Default zone's folder.
            return Guid.Empty;
        }

        /// <summary>
        /// What deactivation needs of the settings: the farm's own "12" folder and the profile
        /// properties that activation queued for the web application.
        /// </summary>
        private HybridProviderSettings GetSettingsFromFarm(SPWebApplication app)
        {
            HybridProviderSettings settings = new HybridProviderSettings();
            settings.SharePointInstallationPath = SPUtility.GetGenericSetupPath(string.Empty);
            // Each property name is recovered from the modification name queued at activation. The
            // prefix add[@name=' is 11 characters and the suffix '] is 2, so add[@name='Title']
            // (length 18) gives Substring(11, 5) = Title. Only Name is filled.
            foreach (SPWebConfigModification mod in app.WebConfigModifications)
            {
                // Named add[@name='NAME'].
                if (mod.Path == "configuration/system.web/profile/properties")
                    settings.ProfileProperties.Add(new HybridProperty { Name = mod.Name.Substring(11, mod.Name.Length - 13) });
            }
            return settings;
        }

        private HybridProviderSettings GetSettings(bool trueIsAddFalseIsDelete)
        {
            // This instance is replaced by the deserialized one, and a missing file makes the
            // StreamReader throw FileNotFoundException.
            HybridProviderSettings settings = new HybridProviderSettings();
            using (StreamReader reader = new StreamReader(@"C:\HybridProviderSettings.xml"))
            {
                settings = HybridProviderSettings.DeserializeSettings(reader.BaseStream);
            }
            // A true argument deletes the file after reading, which is why activation reads with
            // false first and with true last.
            if (trueIsAddFalseIsDelete)
            {
                File.Delete(@"C:\HybridProviderSettings.xml");
            }
            return settings;
        }
    }
}
