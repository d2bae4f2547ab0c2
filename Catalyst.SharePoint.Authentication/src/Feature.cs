using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Catalyst.SharePoint.ActiveDirectory;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// Web-application scoped receiver of the HybridProvider feature: activation writes what the
    /// providers read into web.config (connection strings, settings, the membership provider and
    /// forms sign-in) from the installer's settings; deactivation removes them.
    /// </summary>
    public class Feature : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            UpdateWebConfigFile(app, GetSettings(), true);
            app.Update(true);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // Entries are removed by name: once the installer's file is gone, defaults serve.
            UpdateWebConfigFile(app, File.Exists(@"C:\HybridProviderSettings.xml") ? GetSettings() : new HybridProviderSettings(), false);
            app.Update(true);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private void UpdateWebConfigFile(SPWebApplication app, HybridProviderSettings settings, bool trueToAddFalseToRemove)
        {
            uint id = 0;
            if (trueToAddFalseToRemove)
            {
                // The sections are only ensured on add; other entries may live under them.
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("membership", "configuration/system.web", ref id), true);
                FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("providers", "configuration/system.web/membership", ref id), true);
            }

            FeatureHelpers.BuildAssembly(typeof(HybridProvider).Assembly.FullName, app, trueToAddFalseToRemove, ref id, true);
            FeatureHelpers.BuildAssembly(typeof(ADHelpers).Assembly.FullName, app, trueToAddFalseToRemove, ref id, true);
            FeatureHelpers.BuildConnectionString("HybridProvider_SQLServer", settings.SQLConnectionString, app, trueToAddFalseToRemove, ref id, true, settings.SQLProviderName);
            FeatureHelpers.BuildConnectionString("LocalAdServer", settings.ADConnectionString, app, trueToAddFalseToRemove, ref id, true);
            FeatureHelpers.BuildAppSetting("HybridProvider_ApplicationName", settings.ServerURL, app, trueToAddFalseToRemove, ref id, true);
            // A name given without a domain is used as it is.
            FeatureHelpers.BuildAppSetting("ADDomainBlackslashUsername", string.IsNullOrEmpty(settings.ADDomain) ? settings.ADUsername : string.Format(@"{0}\{1}", settings.ADDomain, settings.ADUsername), app, trueToAddFalseToRemove, ref id, true);
            FeatureHelpers.BuildAppSetting("ADPassword", settings.ADPassword, app, trueToAddFalseToRemove, ref id, true);

            FeatureHelpers.AddOrRemoveMod(app, "defaultProvider", "configuration/system.web/membership", "HybridProvider", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id, trueToAddFalseToRemove, true);
            // Passwords are hashed with SHA1 whatever the machine key, so that HybridProvider sets
            // them as the SQL store checks them.
            FeatureHelpers.AddOrRemoveMod(app, "hashAlgorithmType", "configuration/system.web/membership", "SHA1", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id, trueToAddFalseToRemove, true);
            // Passwords that can be retrieved can't be hashed, so they are kept encrypted.
            FeatureHelpers.AddOrRemoveMod(app, "add[@name='HybridProvider']", "configuration/system.web/membership/providers",
                string.Format("<add name=\"HybridProvider\" type=\"{0}\" passwordFormat=\"{1}\" minRequiredPasswordLength=\"{2}\" minRequiredNonalphanumericCharacters=\"{3}\" enablePasswordRetrieval=\"{4}\" enablePasswordReset=\"{5}\" requiresUniqueEmail=\"{6}\" requiresQuestionAndAnswer=\"{7}\" passwordStrengthRegularExpression=\"{8}\" />",
                    typeof(HybridProvider).AssemblyQualifiedName, settings.EnablePasswordRetrieval ? "Encrypted" : "Hashed", settings.MinRequiredPasswordLength, settings.MinRequiredNonAlphanumericCharacters,
                    settings.EnablePasswordRetrieval.ToString().ToLower(), settings.EnablePasswordReset.ToString().ToLower(), settings.RequiresUniqueEmail.ToString().ToLower(),
                    settings.RequiresQuestionAndAnswer.ToString().ToLower(), System.Security.SecurityElement.Escape(settings.PasswordStrengthRegularExpression ?? string.Empty)),
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref id, trueToAddFalseToRemove, true);

            // Forms sign-in at the page the installer copies to the web application's root.
            FeatureHelpers.AddOrRemoveMod(app, "mode", "configuration/system.web/authentication", "Forms", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref id, trueToAddFalseToRemove);
            FeatureHelpers.AddOrRemoveMod(app, "forms", "configuration/system.web/authentication", "<forms loginUrl=\"/UserLogin.aspx\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref id, trueToAddFalseToRemove);

            FeatureHelpers.ApplyMods(app);
        }

        private HybridProviderSettings GetSettings()
        {
            // The installer writes the file before it activates the feature; the profiler's
            // feature, activated after this one, deletes it.
            using (StreamReader reader = new StreamReader(@"C:\HybridProviderSettings.xml"))
            {
                return HybridProviderSettings.DeserializeSettings(reader.BaseStream);
            }
        }
    }
}
